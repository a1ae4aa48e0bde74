/*
 * Maps one mixer row to LINQ to SQL, keyed by an integer Index, with an LO harmonic number, a
 * Doubler flag and three min/max frequency pairs.
 */
using System;
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IMixerCalTable
    {
        [Column(Storage = "m_Index", DbType = "Int NOT NULL", IsPrimaryKey = true)]
        int Index { get; set; }
        [Column(Storage = "m_LOHarmonic", DbType = "Int NOT NULL")]
        int LOHarmonic { get; set; }
        [Column(Storage = "m_Doubler", DbType = "Bit NOT NULL")]
        bool Doubler { get; set; }
        [Column(Storage = "m_MinFreq", DbType = "Float NOT NULL")]
        double MinFreq { get; set; }
        [Column(Storage = "m_MaxFreq", DbType = "Float NOT NULL")]
        double MaxFreq { get; set; }
        /// <summary>
        /// The Cutoff and LPF LO pairs are separate range columns from MinFreq and MaxFreq; nothing
        /// here requires min to be at most max, or ties one pair to another.
        /// </summary>
        [Column(Storage = "m_CutoffMinFreq", DbType = "Float NOT NULL")]
        double CutoffMinFreq { get; set; }
        [Column(Storage = "m_CutoffMaxFreq", DbType = "Float NOT NULL")]
        double CutoffMaxFreq { get; set; }
        [Column(Storage = "m_LPFMinLOFreq", DbType = "Float NOT NULL")]
        double LPFMinLOFreq { get; set; }
        [Column(Storage = "m_LPFMaxLOFreq", DbType = "Float NOT NULL")]
        double LPFMaxLOFreq { get; set; }
    }
}
