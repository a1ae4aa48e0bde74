/*
 * Holds the front-end settings that pick a flatness correction and compares two such sets. A set
 * can be built with defaults, copied from another set, or built from a FlatnessSignalRouteConfig
 * plus band, preamp and preselector arguments. Equals and GetHashCode make full comparisons, and
 * which fields count depends on AutoFeGainMode. MajorEquals is a looser match that leaves out
 * attenuator values, coupling, port and cache. ToString writes a subset of the fields as
 * colon-separated name=value pairs. The IFType property keeps the IF type's name cached beside it.
 */
namespace Agilent.SAPhysics.AlignData
{
    using System;
    using Keysight.Physics;
    using System.Text;
    using Agilent.Physics;

    public class FlatnessParameters
    {
        public bool  EAtten; 
        public bool  Preselector;
        public bool  Preamp;
        public bool  LowBandSwitchOff;
        public bool  PreselectorAbsent;
        public bool  MechAttenBypass;
        public bool  FpSecondaryRf;
        public bool  SecondRFInput;
        public bool  RFPreselected;
        /// <summary>
        /// Integer form of the config's RfPreselFilterPath enum, cast in the config constructor.
        /// </summary>
        public int FilterPath;
        public bool AutoFeGainMode;
        public int  AutoFeGain;
        public bool   SAtten;

        public int EAttenValue;
        public int MAttenValue;
        public int      Band;

        public int  SAttenValue;
        /// <summary>
        /// SMixingMode NotSet together with SIFFrequency -1 is the unset state that the
        /// constructors use.
        /// </summary>
        public UserSweepTypeEnum  SMixingMode;
        public int SIFFrequency;

        /// <summary>
        /// Inverse of the config's DCCoupling, so the config default of true gives false here.
        /// </summary>
        public bool ACCoupling;

        public SignalInput Port;
        /// <summary>
        /// Written only through the IFType setter, which also refreshes m_IFTypeName so the two
        /// stay in step.
        /// </summary>
        private IFTypes m_IFType;
        private string m_IFTypeName;
        /// <summary>
        /// No constructor assigns it, so it stays 0 unless set from outside; Equals, MajorEquals
        /// and GetHashCode ignore it, and only ToString reads it.
        /// </summary>
        public int FlatnessType;

        public bool LowNoisePA;

        /// <summary>
        /// Compared by Equals and hashed, but ignored by MajorEquals.
        /// </summary>
        public bool Cache;

        public FlatnessParameters()
        {
            EAtten = false;
            Preselector = false;
            Preamp = false;
            LowBandSwitchOff = false;
            PreselectorAbsent = false; 
            MechAttenBypass = false;
            FpSecondaryRf = false;
            SecondRFInput = false;
            RFPreselected = false;
            FilterPath = 0; 
            AutoFeGainMode = false;
            AutoFeGain = 0;
            LowNoisePA = false;
            SAtten = false;

            EAttenValue = 0;
            // 6 matches the MAttenSetting default in FlatnessSignalRouteConfig, so a default set
            // and one built from a default config agree on this value.
            MAttenValue = 6;
            Band = 0;

            SAttenValue = 0;
            SMixingMode = UserSweepTypeEnum.NotSet;
            SIFFrequency = -1;
            ACCoupling = false;
            Port = SignalInput.RFInput;
            // Goes through the property so IFTypeName is filled in as well.
            IFType = IFTypes.B450Hz;
            Cache = false;
        }


        /// <summary>
        /// Copies every field except FlatnessType, which stays 0 in the copy; parameters must not
        /// be null.
        /// </summary>
        public FlatnessParameters(FlatnessParameters parameters)
        {
            EAtten = parameters.EAtten;
            Preselector = parameters.Preselector;
            Preamp = parameters.Preamp;
            LowBandSwitchOff = parameters.LowBandSwitchOff;
            PreselectorAbsent = parameters.PreselectorAbsent;
            MechAttenBypass = parameters.MechAttenBypass;
            FpSecondaryRf = parameters.FpSecondaryRf;
            SecondRFInput = parameters.SecondRFInput;
            RFPreselected = parameters.RFPreselected;
            FilterPath = parameters.FilterPath; 
            EAttenValue = parameters.EAttenValue;
            MAttenValue = parameters.MAttenValue;
            Band = parameters.Band;
            ACCoupling = parameters.ACCoupling;
            Port = parameters.Port;
            AutoFeGainMode = parameters.AutoFeGainMode;
            AutoFeGain = parameters.AutoFeGain;
            IFType = parameters.IFType;
            LowNoisePA = parameters.LowNoisePA;
            SAtten = parameters.SAtten;
            SAttenValue = parameters.SAttenValue;
            SMixingMode = parameters.SMixingMode;
            SIFFrequency = parameters.SIFFrequency;
            Cache = parameters.Cache;
        }


        /// <summary>
        /// Preselector and Preamp come from the arguments, not from config.Presel and
        /// config.Preamp, and Cache always starts false.
        /// </summary>
        public FlatnessParameters(FlatnessSignalRouteConfig config, int band, bool preamp, bool presel, bool preselAbsent, UserSweepTypeEnum sMixingMode, int sIFFrequency)
        {
            Preselector = presel;
            Preamp = preamp;
            EAtten = config.EAtten;
            EAttenValue = config.EAttenSetting;
            MAttenValue = config.MAttenSetting;
            ACCoupling = !(config.DCCoupling);
            LowBandSwitchOff = config.LowBandSwitchOff;
            Band = band;
            PreselectorAbsent = preselAbsent;
            Port = config.Port;
            MechAttenBypass = config.MechAttenBypass;
            FpSecondaryRf = config.FpSecondaryRf;

            SecondRFInput = config.RfPreselSecondInputSelected;
            RFPreselected = config.RfPreselected;
            FilterPath = (int)config.RfPreselFilterPath;
            LowNoisePA = config.UlnpEnabled;
            AutoFeGainMode = config.AutoFeGainMode;
            AutoFeGain = config.AutoFeGain;
            IFType = config.IfType;
            SAtten = config.SAtten;
            SAttenValue = config.SAttenSetting;

            // With the S attenuator on below band 7, the mixing mode and IF frequency arguments
            // are dropped and the unset pair is stored. For example, SAtten true and band 3 give
            // NotSet and -1 whatever is passed, while band 7 keeps the arguments.
            if (SAtten && band < 7)
            {
                SMixingMode = UserSweepTypeEnum.NotSet;
                SIFFrequency = -1;

            }
            else
            {
               SMixingMode = sMixingMode;
               SIFFrequency = sIFFrequency;

            }

            Cache = false;
        }


        // to make it easier to get the IF Type name,
        // there is a read only Name associated with this
        // so, that you can do this:
        //         "IFType = IFTypes.B613Hz;" and then 
        // "Where.Append (IFTypeName);".
        public string IFTypeName
        {
            get { return m_IFTypeName; }
        }

        public IFTypes IFType
        {
            get
            {
                return m_IFType;
            }

            set
            {
                // The name is computed once here, so assigning m_IFType directly would leave
                // IFTypeName stale; every constructor sets IFType through this property.
                m_IFType = value;
                m_IFTypeName = m_IFType.ToString();
            }
        }

        /// <summary>
        /// XOR of the fields that both branches of Equals compare, so objects that Equals calls
        /// equal hash alike. A bool hashes to 1 or 0, so two true flags cancel.
        /// </summary>
        public override int GetHashCode()
        {
            // EAtten, Preamp, EAttenValue, MAttenValue and AutoFeGain are left out because only
            // one branch of Equals compares each of them. Hashing them could give objects that
            // Equals calls equal different hashes.
            int retInt =
                0 ^
                Preselector.GetHashCode() ^
                LowBandSwitchOff.GetHashCode() ^
                PreselectorAbsent.GetHashCode() ^
                MechAttenBypass.GetHashCode() ^
                FpSecondaryRf.GetHashCode() ^
                SecondRFInput.GetHashCode() ^
                RFPreselected.GetHashCode() ^
                FilterPath.GetHashCode() ^ 
                Band.GetHashCode() ^
                ACCoupling.GetHashCode() ^ 
                Port.GetHashCode() ^
                m_IFType.GetHashCode() ^
                LowNoisePA.GetHashCode() ^
                SAtten.GetHashCode() ^
                SAttenValue.GetHashCode() ^
                SMixingMode.GetHashCode() ^
                SIFFrequency.GetHashCode() ^
                Cache.GetHashCode();
            return retInt;
        }

        public override bool Equals(object peerIn)
        {
            FlatnessParameters pQ = peerIn as FlatnessParameters;
            bool retBool;

            // This object's mode picks the branch, and both branches require matching
            // AutoFeGainMode, so the result is the same with the operands swapped. A null or a
            // non-FlatnessParameters argument becomes null through the as cast and yields false.
            if (!AutoFeGainMode)
            {
                // Manual gain: AutoFeGain is not compared, and everything else except FlatnessType
                // is, AutoFeGainMode included, so a manual instance never equals an auto one.
                retBool =
                    (pQ != null) &&
                    (AutoFeGainMode == pQ.AutoFeGainMode) &&
                    (EAtten == pQ.EAtten) &&
                    (Preselector == pQ.Preselector) &&
                    (Preamp == pQ.Preamp) &&
                    (LowBandSwitchOff == pQ.LowBandSwitchOff) &&
                    (PreselectorAbsent == pQ.PreselectorAbsent) &&
                    (MechAttenBypass == pQ.MechAttenBypass) &&
                    (FpSecondaryRf == pQ.FpSecondaryRf) &&
                    (SecondRFInput == pQ.SecondRFInput) &&
                    (RFPreselected == pQ.RFPreselected) &&
                    (FilterPath == pQ.FilterPath )&& 
                    (EAttenValue == pQ.EAttenValue) &&
                    (MAttenValue == pQ.MAttenValue) &&
                    (Band == pQ.Band) &&
                    (ACCoupling == pQ.ACCoupling) && 
                    (Port == pQ.Port) &&
                    (IFType == pQ.IFType ) &&
                    (LowNoisePA == pQ.LowNoisePA ) &&
                    (SAtten == pQ.SAtten ) &&
                    (SAttenValue == pQ.SAttenValue ) &&
                    (SMixingMode == pQ.SMixingMode ) &&
                 (SIFFrequency == pQ.SIFFrequency) &&
                (Cache == pQ.Cache);
            }
            else
            {
                // The auto-gain branch skips EAtten, Preamp, EAttenValue and MAttenValue and
                // compares AutoFeGain instead. For example, two auto instances that differ only in
                // EAttenValue (0 versus 10) are equal.
                retBool =
                    (pQ != null) &&
                    (AutoFeGainMode == pQ.AutoFeGainMode) &&
                    (Preselector == pQ.Preselector) &&
                    (LowBandSwitchOff == pQ.LowBandSwitchOff) &&
                    (PreselectorAbsent == pQ.PreselectorAbsent) &&
                    (MechAttenBypass == pQ.MechAttenBypass) &&
                    (FpSecondaryRf == pQ.FpSecondaryRf) &&
                    (SecondRFInput == pQ.SecondRFInput) &&
                    (RFPreselected == pQ.RFPreselected) &&
                    (FilterPath == pQ.FilterPath) &&
                    (AutoFeGain == pQ.AutoFeGain) &&
                    (Band == pQ.Band) &&
                    (ACCoupling == pQ.ACCoupling) &&
                    (Port == pQ.Port) &&
                    (IFType == pQ.IFType) &&
                    (LowNoisePA == pQ.LowNoisePA) &&
                    (SAtten == pQ.SAtten) &&
                    (SAttenValue == pQ.SAttenValue) &&
                    (SMixingMode == pQ.SMixingMode) &&
                    (SIFFrequency == pQ.SIFFrequency) &&
                    (Cache == pQ.Cache);
            }
            return retBool;
        }

        /// <summary>
        /// The branch here is picked by the argument's mode, unlike Equals, which uses this
        /// object's. Neither branch compares EAttenValue, MAttenValue, ACCoupling, Port,
        /// SAttenValue, Cache or AutoFeGain, so sets that differ only in those still match. A null
        /// argument fails the pQ != null test in the second branch and returns false.
        /// </summary>
        public virtual bool MajorEquals(object peerIn)
        {
            FlatnessParameters pQ = peerIn as FlatnessParameters;
            bool retBool;

            if (pQ != null && !pQ.AutoFeGainMode)
            {
                // The manual branch does not compare AutoFeGainMode, so an auto-mode object can
                // match a manual argument. The auto branch requires equal modes, so swapping the
                // operands can change the result.
                retBool =
                    (pQ != null) &&
                    (EAtten == pQ.EAtten) &&
                    (Preselector == pQ.Preselector) &&
                    (Preamp == pQ.Preamp) &&
                    (LowBandSwitchOff == pQ.LowBandSwitchOff) &&
                    (PreselectorAbsent == pQ.PreselectorAbsent) &&
                    (MechAttenBypass == pQ.MechAttenBypass) &&
                    (FpSecondaryRf == pQ.FpSecondaryRf) &&
                    (SecondRFInput == pQ.SecondRFInput) &&
                    (RFPreselected == pQ.RFPreselected) &&
                    (FilterPath == pQ.FilterPath ) &&
                    (IFType == pQ.IFType ) &&
                    (LowNoisePA == pQ.LowNoisePA ) &&
                    (Band == pQ.Band) &&
                     (SAtten == pQ.SAtten) &&
                (SMixingMode == pQ.SMixingMode ) &&
                (SIFFrequency == pQ.SIFFrequency) ;
            }
            else
            {
                // Reached when the argument is null or in auto mode; like Equals' auto branch, it
                // ignores EAtten and Preamp.
                retBool =
                    (pQ != null) &&
                    (AutoFeGainMode == pQ.AutoFeGainMode) &&
                    (Preselector == pQ.Preselector) &&
                    (LowBandSwitchOff == pQ.LowBandSwitchOff) &&
                    (PreselectorAbsent == pQ.PreselectorAbsent) &&
                    (MechAttenBypass == pQ.MechAttenBypass) &&
                    (FpSecondaryRf == pQ.FpSecondaryRf) &&
                    (SecondRFInput == pQ.SecondRFInput) &&
                    (RFPreselected == pQ.RFPreselected) &&
                    (FilterPath == pQ.FilterPath )&&
                    (IFType == pQ.IFType ) &&
                    (LowNoisePA == pQ.LowNoisePA ) &&
                    (Band == pQ.Band) &&
                     (SAtten == pQ.SAtten) &&
                (SMixingMode == pQ.SMixingMode) && 
                (SIFFrequency == pQ.SIFFrequency);
            }
            return retBool;
        }

        public override string ToString()
        {
            // The output looks like "AutoFeGainMode=False:AutoFeGain=0:EAtten=False:...", using
            // the bool, int and enum ToString forms. It leaves out LowBandSwitchOff,
            // PreselectorAbsent, MechAttenBypass, FpSecondaryRf, SecondRFInput, RFPreselected,
            // FilterPath, ACCoupling and Port.
            StringBuilder sB = new StringBuilder();

            sB.Append("AutoFeGainMode=");
            sB.Append(AutoFeGainMode.ToString());

            sB.Append(":AutoFeGain=");
            sB.Append(AutoFeGain.ToString());

            sB.Append(":EAtten=");
            sB.Append(EAtten.ToString());

            sB.Append(":EAttenValue=");
            sB.Append(EAttenValue.ToString());

            sB.Append(":MAttenValue=");
            sB.Append(MAttenValue.ToString());

            sB.Append(":Preselector=");
            sB.Append(Preselector.ToString());

            sB.Append(":Preamp=");
            sB.Append(Preamp.ToString());

            sB.Append(":Band=");
            sB.Append(Band.ToString());

            sB.Append(":FlatnessType=");
            sB.Append(FlatnessType.ToString());

            sB.Append(":IFType=");
            sB.Append(IFType.ToString());

            sB.Append(":LowNoisePA=");
            sB.Append(LowNoisePA.ToString());

            sB.Append(":SAtten=");
            sB.Append(SAtten.ToString());

            sB.Append(":SAttenValue=");
            sB.Append(SAttenValue.ToString());

            sB.Append(":SMixingMode=");
            sB.Append(SMixingMode.ToString());

            sB.Append(":SIFFrequency=");
            sB.Append(SIFFrequency.ToString());

            sB.Append(":Cache=");
            sB.Append(Cache.ToString());

            return sB.ToString();
        }


    }
}
