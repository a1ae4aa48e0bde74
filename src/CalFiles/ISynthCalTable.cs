/*
 * Describes one synth-table row keyed by a required integer Index. Every other field is nullable,
 * so any of the harmonics, bands, multipliers or sweep rates may be absent from a row.
 */
using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface ISynthCalTable
    {
        int Index { get; set; }
        int? LO_Harmonic { get; set; }
        int? VCO_Harmonic { get; set; }
        int? LOBand { get; set; }
        int? RFBand { get; set; }
        double? MaximumSweepRateSLN { get; set; }
        double? MaximumSweepRateSLW { get; set; }
        int? VCOBand { get; set; }
        int? LO_Multiplier { get; set; }
        int? LO_MultiplierHarmonic { get; set; }
        int? FirstLOMultiplier { get; set; }
        int? VDubbyaMultiplier { get; set; }
    }
}
