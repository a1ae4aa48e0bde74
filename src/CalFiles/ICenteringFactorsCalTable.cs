/*
 * Describes one centering-factors row as settable properties keyed by an integer Index; unlike
 * several sibling tables, it carries no LINQ to SQL column mapping.
 */
using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface ICenteringFactorsCalTable
    {
        int Index { get; set; }
        double RBW { get; set; }
        double VBW { get; set; }
        double P1 { get; set; }
        double P2 { get; set; }
        double P3 { get; set; }
        string Detector { get; set; }
        double MinErr6db { get; set; }
        double MaxErr6db { get; set; }
        double Tune2DacDelta { get; set; }
    }
}
