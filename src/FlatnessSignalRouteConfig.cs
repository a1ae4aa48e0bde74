/*
 * Serializable bag of public signal-route settings with defaults for an RF input path. The
 * FlatnessParameters constructor reads these fields and renames or converts several of them, such
 * as DCCoupling to ACCoupling and RfPreselFilterPath to an int. CopyFrom overwrites one instance
 * from another field by field.
 */
namespace Agilent.SAPhysics.AlignData
{
    using System;
    using Agilent.Physics;

    /// <summary>
    /// Summary description for FlatnessSignalRouteConfig.
    /// </summary>
    [Serializable()]
	public class FlatnessSignalRouteConfig
	{
		#region Public Attributes

        /// <summary>
        /// The FlatnessParameters constructor does not read these two; it takes preamp and presel
        /// as separate arguments.
        /// </summary>
        public bool Presel;
        public bool Preamp;
		public int EAttenSetting;
		public int MAttenSetting;
		public bool EAtten;
		public bool DCCoupling;
		public bool LowBandSwitchOff;
	        public bool PreselectorAbsent;

                public SignalInput Port;

                public bool MechAttenBypass;
                public bool FpSecondaryRf;

                public bool RfPreselSecondInputSelected;
                public bool RfPreselected;
                public RFPresel_BandLockEnum RfPreselFilterPath;
                public bool AutoFeGainMode;
                public int AutoFeGain;

                public IFTypes IfType;

                public bool UlnpEnabled;

                public bool SAtten;
		        public int   SAttenSetting;

		#endregion
		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public FlatnessSignalRouteConfig()
		{
			EAtten = false;

            Presel = false;

            Preamp = false;
			LowBandSwitchOff = false;
            PreselectorAbsent = false;

            MechAttenBypass = false;
            FpSecondaryRf = false;

            RfPreselSecondInputSelected = false;
            RfPreselected = false;
            // Default filter path, stored as an int FilterPath of the same enum value when
            // FlatnessParameters is built from this config.
            RfPreselFilterPath = RFPresel_BandLockEnum.Hz0_26;
            AutoFeGainMode = false;
            AutoFeGain = 0;
			UlnpEnabled = false;

			EAttenSetting = 0;
            MAttenSetting = 6;
			// True by default, so FlatnessParameters built from a default config has ACCoupling
			// false.
			DCCoupling = true;
			Port = SignalInput.RFInput;
			IfType = IFTypes.B450Hz;
			SAtten = false;
			SAttenSetting = 0;
		}

		#endregion

		/// <summary>
		/// Copies all settings from the given configuration; does nothing if it is null.
		/// </summary>
		/// <param name="sourceConfig"></param>
		public void CopyFrom(FlatnessSignalRouteConfig sourceConfig)
		{
			if (sourceConfig == null)
			{
				return;
			}

			// Assignments are explicit, one per field, so a new field must also be added here or
			// CopyFrom will leave it unchanged.
			EAtten = sourceConfig.EAtten;

			Presel = sourceConfig.Presel;

			Preamp = sourceConfig.Preamp;

			LowBandSwitchOff = sourceConfig.LowBandSwitchOff;

            PreselectorAbsent = sourceConfig.PreselectorAbsent;

            MechAttenBypass = sourceConfig.MechAttenBypass;
            FpSecondaryRf = sourceConfig.FpSecondaryRf;
            RfPreselSecondInputSelected = sourceConfig.RfPreselSecondInputSelected;
            RfPreselected = sourceConfig.RfPreselected;

		    RfPreselFilterPath = sourceConfig.RfPreselFilterPath;
            AutoFeGainMode = sourceConfig.AutoFeGainMode;
            AutoFeGain = sourceConfig.AutoFeGain;
			UlnpEnabled = sourceConfig.UlnpEnabled;

			EAttenSetting = sourceConfig.EAttenSetting;

            MAttenSetting = sourceConfig.MAttenSetting;
			DCCoupling = sourceConfig.DCCoupling;
			Port = sourceConfig.Port;
			IfType = sourceConfig.IfType;
			SAtten = sourceConfig.SAtten;
			SAttenSetting = sourceConfig.SAttenSetting;
		}
	}
}
