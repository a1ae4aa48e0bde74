/*
 * Maps one row of hardware capability limits to LINQ to SQL columns, keyed by a string Index that
 * serves as primary key. Each property carries a Column attribute. Its Storage names the backing
 * field that LINQ to SQL reads and writes directly, in place of the property accessors. Its DbType
 * gives the SQL type used if the schema is generated from the mapping. Most properties come as
 * min/max pairs or step sizes, and booleans are mapped as Bit while real numbers are mapped as
 * Float.
 */
using System;
using System.Data.Linq.Mapping;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public interface IHwCapabilitiesCalTable
    {
        /// <summary>
        /// IsPrimaryKey marks Index as the identity LINQ to SQL uses to track and update rows; here
        /// the key is text rather than an integer, as in the Int-keyed tables.
        /// </summary>
        [Column(Storage = "m_Index", DbType = "varchar(max) NOT NULL", IsPrimaryKey = true)]
        string Index { get; set; }
        /// <summary>
        /// Storage is matched by name against a field, so renaming only the property leaves the
        /// mapping intact, but renaming the field without updating Storage does not.
        /// </summary>
        [Column(Storage = "m_MinFreq", DbType = "Float NOT NULL")]
        double MinFreq { get; set; }
        [Column(Storage = "m_MaxFreq", DbType = "Float NOT NULL")]
        double MaxFreq { get; set; }
        [Column(Storage = "m_RFPreamp", DbType = "Bit NOT NULL")]
        bool RFPreamp { get; set; }
        [Column(Storage = "m_UWPreamp", DbType = "Bit NOT NULL")]
        bool UWPreamp { get; set; }
        /// <summary>
        /// MinMechAtten, MaxMechAtten and MechAttenStep form a range-and-step triple;
        /// EAttenMaxFreq, MinEAtten, MaxEAtten and EAttenStep below follow the same pattern
        /// alongside the EAtten flag.
        /// </summary>
        [Column(Storage = "m_MinMechAtten", DbType = "Float NOT NULL")]
        double MinMechAtten { get; set; }
        [Column(Storage = "m_MaxMechAtten", DbType = "Float NOT NULL")]
        double MaxMechAtten { get; set; }
        [Column(Storage = "m_MechAttenStep", DbType = "Float NOT NULL")]
        double MechAttenStep { get; set; }
        [Column(Storage = "m_MaxRFInputLevel", DbType = "Float NOT NULL")]
        double MaxRFInputLevel { get; set; }
        [Column(Storage = "m_MinExtRefFreq", DbType = "Float NOT NULL")]
        double MinExtRefFreq { get; set; }
        [Column(Storage = "m_MaxExtRefFreq", DbType = "Float NOT NULL")]
        double MaxExtRefFreq { get; set; }
        [Column(Storage = "m_EAtten", DbType = "Bit NOT NULL")]
        bool EAtten { get; set; }
        [Column(Storage = "m_EAttenMaxFreq", DbType = "Float NOT NULL")]
        double EAttenMaxFreq { get; set; }
        [Column(Storage = "m_MinEAtten", DbType = "Float NOT NULL")]
        double MinEAtten { get; set; }
        [Column(Storage = "m_MaxEAtten", DbType = "Float NOT NULL")]
        double MaxEAtten { get; set; }
        [Column(Storage = "m_EAttenStep", DbType = "Float NOT NULL")]
        double EAttenStep { get; set; }
        /// <summary>
        /// MaxIFBW is declared before MinIFBW; declaration order has no bearing on the mapping,
        /// which goes by each member's own Column attribute.
        /// </summary>
        [Column(Storage = "m_MaxIFBW", DbType = "Float NOT NULL")]
        double MaxIFBW { get; set; }
        [Column(Storage = "m_MinIFBW", DbType = "Float NOT NULL")]
        double MinIFBW { get; set; }
        [Column(Storage = "m_RFPreampMaxFreq", DbType = "Float NOT NULL")]
        double RFPreampMaxFreq { get; set; }
        [Column(Storage = "m_UWPreampMaxFreq", DbType = "Float NOT NULL")]
        double UWPreampMaxFreq { get; set; }
        /// <summary>
        /// From here down the DbType omits NOT NULL, unlike the columns above.
        /// </summary>
        [Column(Storage = "m_BBIQHwEnabled", DbType = "Bit")]
        bool BBIQHwEnabled { get; set; }
        [Column(Storage = "m_MaxBBIQ1ChBW", DbType = "Float")]
        double MaxBBIQ1ChBW { get; set; }
        [Column(Storage = "m_MinBBIQ1ChBW", DbType = "Float")]
        double MinBBIQ1ChBW { get; set; }
        [Column(Storage = "m_LowBandSwitchBypass", DbType = "Bit")]
        bool LowBandSwitchBypass { get; set; }
        [Column(Storage = "m_InternalTGState", DbType = "Bit")]
        bool InternalTGState { get; set; }
        [Column(Storage = "m_InternalTGRFOn", DbType = "Bit")]
        bool InternalTGRFOn { get; set; }
        [Column(Storage = "m_MinInternalTGOutputLevel", DbType = "Float")]
        double MinInternalTGOutputLevel { get; set; }
        [Column(Storage = "m_MaxInternalTGOutputLevel", DbType = "Float")]
        double MaxInternalTGOutputLevel { get; set; }
        /// <summary>
        /// The internal TG attenuation and DAC limits are integers mapped as Int, while the other
        /// TG limits are doubles mapped as Float.
        /// </summary>
        [Column(Storage = "m_MinInternalTGAtten", DbType = "Int")]
        int MinInternalTGAtten { get; set; }
        [Column(Storage = "m_MaxInternalTGAtten", DbType = "Int")]
        int MaxInternalTGAtten { get; set; }
        [Column(Storage = "m_MinInternalTGFreq", DbType = "Float")]
        double MinInternalTGFreq { get; set; }
        [Column(Storage = "m_MaxInternalTGFreq", DbType = "Float")]
        double MaxInternalTGFreq { get; set; }
        [Column(Storage = "m_MinInternalTGSweepTime", DbType = "Float")]
        double MinInternalTGSweepTime { get; set; }
        [Column(Storage = "m_MaxInternalTGSweepTime", DbType = "Float")]
        double MaxInternalTGSweepTime { get; set; }
        [Column(Storage = "m_MinInternalTGDACValue", DbType = "Int")]
        int MinInternalTGDACValue { get; set; }
        [Column(Storage = "m_MaxInternalTGDACValue", DbType = "Int")]
        int MaxInternalTGDACValue { get; set; }
        [Column(Storage = "m_MaxRFPreselFreq", DbType = "Float")]
        double MaxRFPreselFreq { get; set; }
        [Column(Storage = "m_TGCutOffPoint", DbType = "Float")]
        double TGCutOffPoint { get; set; }
        [Column(Storage = "m_LOOverSweptLimitFreq", DbType = "Float")]
        double LOOverSweptLimitFreq { get; set; }
        [Column(Storage = "m_RFPreampMinFreq", DbType = "Float")]
        double RFPreampMinFreq { get; set; }
        [Column(Storage = "m_RFPreampRFPreselMinFreq", DbType = "Float")]
        double RFPreampRFPreselMinFreq { get; set; }
        [Column(Storage = "m_IsTuneAndListenSupported", DbType = "Bit")]
        bool IsTuneAndListenSupported { get; set; }
        [Column(Storage = "m_PxiTriggerSuppported", DbType = "Bit")]
        bool PxiTriggerSuppported { get; set; }
    }
}
