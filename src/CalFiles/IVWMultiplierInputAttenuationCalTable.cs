/*
 * Maps one attenuation row to LINQ to SQL, keyed by an integer Index. Each row covers a span from
 * StartFrequency to StopFrequency for a given mixing mode, multiplier setting, LO harmonic,
 * attenuation type and IF type, and holds the double Value. All columns except the last three are
 * NOT NULL.
 */
using System;
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IVWMultiplierInputAttenuationCalTable
    {
        [Column(Storage = "m_Index", DbType = "Int NOT NULL", IsPrimaryKey = true)]
        int Index { get; set; }
        [Column(Storage = "m_StartFrequency", DbType = "Float NOT NULL")]
        double StartFrequency { get; set; }
        [Column(Storage = "m_StopFrequency", DbType = "Float NOT NULL")]
        double StopFrequency { get; set; }
        [Column(Storage = "m_MixingMode", DbType = "nvarchar(50) NOT NULL")]
        string MixingMode { get; set; }
        /// <summary>
        /// MMM_Multiplier1 is text of up to 10 characters, while MMM_Multiplier2 and
        /// VDubbya_Multiplier3 are Bit flags.
        /// </summary>
        [Column(Storage = "m_MMM_Multiplier1", DbType = "nvarchar(10) NOT NULL")]
        string MMM_Multiplier1 { get; set; }
        [Column(Storage = "m_MMM_Multiplier2", DbType = "Bit NOT NULL")]
        bool MMM_Multiplier2 { get; set; }
        [Column(Storage = "m_VDubbya_Multiplier3", DbType = "Bit NOT NULL")]
        bool VDubbya_Multiplier3 { get; set; }
        [Column(Storage = "m_LOHarmonicNumber", DbType = "Int NOT NULL")]
        int LOHarmonicNumber { get; set; }
        /// <summary>
        /// nchar(10) is fixed-width, so SQL Server pads shorter AttenuationType and TemperatureType
        /// text with trailing spaces when it stores them.
        /// </summary>
        [Column(Storage = "m_AttenuationType", DbType = "nchar(10) NOT NULL")]
        string AttenuationType { get; set; }
        [Column(Storage = "m_IFType", DbType = "nvarchar(50) NOT NULL")]
        string IFType { get; set; }
        [Column(Storage = "m_Value", DbType = "Float NOT NULL")]
        double Value { get; set; }
        [Column(Storage = "m_TemperatureType", DbType = "nchar(10)")]
        string TemperatureType { get; set; }
        [Column(Storage = "m_Temperature", DbType = "Float")]
        float? Temperature { get; set; }
        [Column(Storage = "m_DetectorValue", DbType = "Float")]
        float? DetectorValue { get; set; }
    }
}
