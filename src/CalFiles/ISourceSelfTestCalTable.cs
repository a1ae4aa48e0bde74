/*
 * Describes a source self-test row keyed by Index, whose limits and frequencies are nullable, so
 * any of them may be absent.
 */
using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface ISourceSelfTestCalTable
    {
        int Index { get; set; }
        double? LowerLimit { get; set; }
        double? UpperLimit { get; set; }
        double? Frequency { get; set; }
        double? LpfFrequency { get; set; }
        string DetectionNode { get; set; }
        string TestFrequencyList { get; set; }
        string Variables { get; set; }
    }
}
