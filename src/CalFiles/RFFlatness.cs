/*
 * Holds one RF flatness record as a tracked entity keyed by ID. It describes the signal path it
 * applies to through an attenuation type and value, a band, the required flags Preselector, PA and
 * AC, a required RFFlatness_Id, and optional path settings such as filter path, IF type and mixing
 * mode. CreateRFFlatness assigns every required member except ID, and the optional members start
 * null. All scalar setters share one sequence: a Changing hook that sees the new value before it
 * is stored, a change report, the store, a Changed report and a Changed hook. The record's list of
 * RFFlatnessValue rows hangs off the FK_RFFlatnessValues_RFFlatness relationship.
 */
namespace Agilent.SAPhysics.AlignData.CalFiles
{
	using System;
	using System.Data.Entity.Core.Objects.DataClasses;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;

	/// <summary>
	/// No Metadata Documentation available.
	/// </summary>
	[EdmEntityTypeAttribute(NamespaceName="AlignDataModel", Name="RFFlatness")]
	[global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
	[global::System.Serializable]
	public partial class RFFlatness : EntityObject
	{
		#region Fields

		/// <summary>
		/// _ID begins at -1, not 0, and the factory never sets it, so a freshly created RFFlatness
		/// has key -1 until ID is assigned.
		/// </summary>
		private int _ID = -1;

		#endregion
		#region Factory Method
	
		/// <summary>
		/// Create a new RFFlatness object.
		/// </summary>
		/// <param name="attenType">Initial value of the AttenType property.</param>
		/// <param name="preselector">Initial value of the Preselector property.</param>
		/// <param name="pA">Initial value of the PA property.</param>
		/// <param name="aC">Initial value of the AC property.</param>
		/// <param name="band">Initial value of the Band property.</param>
		/// <param name="attenValue">Initial value of the AttenValue property.</param>
		/// <param name="rFFlatness_Id">Initial value of the RFFlatness_Id property.</param>
		public static RFFlatness CreateRFFlatness(global::System.String attenType, global::System.Boolean preselector, global::System.Boolean pA, global::System.Boolean aC, global::System.Int32 band, global::System.Int32 attenValue, global::System.Int32 rFFlatness_Id)
		{
			// None of the setters called here compares old and new values. Each of the seven
			// assignments therefore runs its hooks and change reports, even when an argument
			// equals the field default, such as false for a flag or 0 for band.
			RFFlatness rFFlatness = new RFFlatness();
			rFFlatness.AttenType = attenType;
			rFFlatness.Preselector = preselector;
			rFFlatness.PA = pA;
			rFFlatness.AC = aC;
			rFFlatness.Band = band;
			rFFlatness.AttenValue = attenValue;
			rFFlatness.RFFlatness_Id = rFFlatness_Id;
			return rFFlatness;
		}

		#endregion
		#region Primitive Properties
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.String AttenType
		{
			get
			{
				return this._AttenType;
			}
			set
			{
				this.OnAttenTypeChanging(value);
				this.ReportPropertyChanging("AttenType");
				// With false as the second argument, SetValidValue rejects a null AttenType with
				// an exception. This happens after the Changing hook and the change report have
				// already run.
				this._AttenType = StructuralObject.SetValidValue(value, false);
				this.ReportPropertyChanged("AttenType");
				this.OnAttenTypeChanged();
			}
		}
		private global::System.String _AttenType;
		partial void OnAttenTypeChanging(global::System.String value);
		partial void OnAttenTypeChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Boolean Preselector
		{
			get
			{
				return this._Preselector;
			}
			set
			{
				this.OnPreselectorChanging(value);
				this.ReportPropertyChanging("Preselector");
				// Preselector is a required bool stored as given. The nullable PreselectorAbsent
				// and RfPreselected further down are separate members, each with its own null
				// state.
				this._Preselector = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Preselector");
				this.OnPreselectorChanged();
			}
		}
		private global::System.Boolean _Preselector;
		partial void OnPreselectorChanging(global::System.Boolean value);
		partial void OnPreselectorChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Boolean PA
		{
			get
			{
				return this._PA;
			}
			set
			{
				// PA is a plain required flag, handled the same way as Preselector and AC, with no
				// check against any other member.
				this.OnPAChanging(value);
				this.ReportPropertyChanging("PA");
				this._PA = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("PA");
				this.OnPAChanged();
			}
		}
		private global::System.Boolean _PA;
		partial void OnPAChanging(global::System.Boolean value);
		partial void OnPAChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
		[DataMember()]
		public global::System.Int32 ID
		{
			get
			{
				return this._ID;
			}
			set
			{
				// ID is the entity key, and this guard makes reassigning the current ID a no-op.
				// Example: setting ID to 5 on a new record compares 5 with -1, so the hooks and
				// change reports run; setting -1 on a new record does nothing.
				if (this._ID != value)
				{
					this.OnIDChanging(value);
					this.ReportPropertyChanging("ID");
					this._ID = StructuralObject.SetValidValue(value);
					this.ReportPropertyChanged("ID");
					this.OnIDChanged();
				}
			}
		}
		partial void OnIDChanging(global::System.Int32 value);
		partial void OnIDChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Boolean AC
		{
			get
			{
				return this._AC;
			}
			set
			{
				this.OnACChanging(value);
				this.ReportPropertyChanging("AC");
				this._AC = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("AC");
				this.OnACChanged();
			}
		}
		private global::System.Boolean _AC;
		partial void OnACChanging(global::System.Boolean value);
		partial void OnACChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Int32 Band
		{
			get
			{
				return this._Band;
			}
			set
			{
				// Band is a required int with no range check here; any int value is stored.
				this.OnBandChanging(value);
				this.ReportPropertyChanging("Band");
				this._Band = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Band");
				this.OnBandChanged();
			}
		}
		private global::System.Int32 _Band;
		partial void OnBandChanging(global::System.Int32 value);
		partial void OnBandChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Int32 AttenValue
		{
			get
			{
				return this._AttenValue;
			}
			set
			{
				this.OnAttenValueChanging(value);
				this.ReportPropertyChanging("AttenValue");
				// AttenValue is stored as given and independently of AttenType; this class checks
				// no combination of the two.
				this._AttenValue = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("AttenValue");
				this.OnAttenValueChanged();
			}
		}
		private global::System.Int32 _AttenValue;
		partial void OnAttenValueChanging(global::System.Int32 value);
		partial void OnAttenValueChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Int32 RFFlatness_Id
		{
			get
			{
				return this._RFFlatness_Id;
			}
			set
			{
				this.OnRFFlatness_IdChanging(value);
				this.ReportPropertyChanging("RFFlatness_Id");
				// RFFlatness_Id is a separate non-key int, distinct from ID, and this setter has
				// no equality guard, unlike ID's. RFFlatnessValue carries a member of the same
				// name.
				this._RFFlatness_Id = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("RFFlatness_Id");
				this.OnRFFlatness_IdChanged();
			}
		}
		private global::System.Int32 _RFFlatness_Id;
		partial void OnRFFlatness_IdChanging(global::System.Int32 value);
		partial void OnRFFlatness_IdChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> LowBandSwitchOff
		{
			get
			{
				return this._LowBandSwitchOff;
			}
			set
			{
				this.OnLowBandSwitchOffChanging(value);
				this.ReportPropertyChanging("LowBandSwitchOff");
				// This and the other nullable flags below hold three states: true, false, or null
				// when never set. SetValidValue passes null through for Nullable types.
				this._LowBandSwitchOff = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("LowBandSwitchOff");
				this.OnLowBandSwitchOffChanged();
			}
		}
		private Nullable<global::System.Boolean> _LowBandSwitchOff;
		partial void OnLowBandSwitchOffChanging(Nullable<global::System.Boolean> value);
		partial void OnLowBandSwitchOffChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> PreselectorAbsent
		{
			get
			{
				return this._PreselectorAbsent;
			}
			set
			{
				this.OnPreselectorAbsentChanging(value);
				this.ReportPropertyChanging("PreselectorAbsent");
				this._PreselectorAbsent = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("PreselectorAbsent");
				this.OnPreselectorAbsentChanged();
			}
		}
		private Nullable<global::System.Boolean> _PreselectorAbsent;
		partial void OnPreselectorAbsentChanging(Nullable<global::System.Boolean> value);
		partial void OnPreselectorAbsentChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> MechAttenBypass
		{
			get
			{
				return this._MechAttenBypass;
			}
			set
			{
				this.OnMechAttenBypassChanging(value);
				this.ReportPropertyChanging("MechAttenBypass");
				this._MechAttenBypass = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("MechAttenBypass");
				this.OnMechAttenBypassChanged();
			}
		}
		private Nullable<global::System.Boolean> _MechAttenBypass;
		partial void OnMechAttenBypassChanging(Nullable<global::System.Boolean> value);
		partial void OnMechAttenBypassChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> FpSecondaryRf
		{
			get
			{
				return this._FpSecondaryRf;
			}
			set
			{
				this.OnFpSecondaryRfChanging(value);
				this.ReportPropertyChanging("FpSecondaryRf");
				this._FpSecondaryRf = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("FpSecondaryRf");
				this.OnFpSecondaryRfChanged();
			}
		}
		private Nullable<global::System.Boolean> _FpSecondaryRf;
		partial void OnFpSecondaryRfChanging(Nullable<global::System.Boolean> value);
		partial void OnFpSecondaryRfChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> SecondRfInput
		{
			get
			{
				return this._SecondRfInput;
			}
			set
			{
				this.OnSecondRfInputChanging(value);
				this.ReportPropertyChanging("SecondRfInput");
				this._SecondRfInput = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("SecondRfInput");
				this.OnSecondRfInputChanged();
			}
		}
		private Nullable<global::System.Boolean> _SecondRfInput;
		partial void OnSecondRfInputChanging(Nullable<global::System.Boolean> value);
		partial void OnSecondRfInputChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> RfPreselected
		{
			get
			{
				return this._RfPreselected;
			}
			set
			{
				this.OnRfPreselectedChanging(value);
				this.ReportPropertyChanging("RfPreselected");
				this._RfPreselected = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("RfPreselected");
				this.OnRfPreselectedChanged();
			}
		}
		private Nullable<global::System.Boolean> _RfPreselected;
		partial void OnRfPreselectedChanging(Nullable<global::System.Boolean> value);
		partial void OnRfPreselectedChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Int32> FilterPath
		{
			get
			{
				return this._FilterPath;
			}
			set
			{
				this.OnFilterPathChanging(value);
				this.ReportPropertyChanging("FilterPath");
				// FilterPath is a nullable int; null and 0 are distinct stored values.
				this._FilterPath = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("FilterPath");
				this.OnFilterPathChanged();
			}
		}
		private Nullable<global::System.Int32> _FilterPath;
		partial void OnFilterPathChanging(Nullable<global::System.Int32> value);
		partial void OnFilterPathChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> AutoFeGainMode
		{
			get
			{
				return this._AutoFeGainMode;
			}
			set
			{
				this.OnAutoFeGainModeChanging(value);
				this.ReportPropertyChanging("AutoFeGainMode");
				// AutoFeGainMode and AutoFeGain are separate members, and this class stores each
				// independently, with nothing tying the gain to the mode.
				this._AutoFeGainMode = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("AutoFeGainMode");
				this.OnAutoFeGainModeChanged();
			}
		}
		private Nullable<global::System.Boolean> _AutoFeGainMode;
		partial void OnAutoFeGainModeChanging(Nullable<global::System.Boolean> value);
		partial void OnAutoFeGainModeChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Int32> AutoFeGain
		{
			get
			{
				return this._AutoFeGain;
			}
			set
			{
				this.OnAutoFeGainChanging(value);
				this.ReportPropertyChanging("AutoFeGain");
				this._AutoFeGain = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("AutoFeGain");
				this.OnAutoFeGainChanged();
			}
		}
		private Nullable<global::System.Int32> _AutoFeGain;
		partial void OnAutoFeGainChanging(Nullable<global::System.Int32> value);
		partial void OnAutoFeGainChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public global::System.String IFType
		{
			get
			{
				return this._IFType;
			}
			set
			{
				this.OnIFTypeChanging(value);
				this.ReportPropertyChanging("IFType");
				// The true argument lets IFType be null, unlike AttenType, which rejects null.
				this._IFType = StructuralObject.SetValidValue(value, true);
				this.ReportPropertyChanged("IFType");
				this.OnIFTypeChanged();
			}
		}
		private global::System.String _IFType;
		partial void OnIFTypeChanging(global::System.String value);
		partial void OnIFTypeChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Boolean> LowNoisePA
		{
			get
			{
				return this._LowNoisePA;
			}
			set
			{
				this.OnLowNoisePAChanging(value);
				this.ReportPropertyChanging("LowNoisePA");
				// LowNoisePA is a nullable flag separate from the required PA; setting one does
				// not touch the other.
				this._LowNoisePA = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("LowNoisePA");
				this.OnLowNoisePAChanged();
			}
		}
		private Nullable<global::System.Boolean> _LowNoisePA;
		partial void OnLowNoisePAChanging(Nullable<global::System.Boolean> value);
		partial void OnLowNoisePAChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Int32> SMixingMode
		{
			get
			{
				return this._SMixingMode;
			}
			set
			{
				this.OnSMixingModeChanging(value);
				this.ReportPropertyChanging("SMixingMode");
				// SMixingMode and SIFFrequency are nullable ints stored as given, with no range
				// check in this class.
				this._SMixingMode = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("SMixingMode");
				this.OnSMixingModeChanged();
			}
		}
		private Nullable<global::System.Int32> _SMixingMode;
		partial void OnSMixingModeChanging(Nullable<global::System.Int32> value);
		partial void OnSMixingModeChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMember()]
		public Nullable<global::System.Int32> SIFFrequency
		{
			get
			{
				return this._SIFFrequency;
			}
			set
			{
				this.OnSIFFrequencyChanging(value);
				this.ReportPropertyChanging("SIFFrequency");
				this._SIFFrequency = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("SIFFrequency");
				this.OnSIFFrequencyChanged();
			}
		}
		private Nullable<global::System.Int32> _SIFFrequency;
		partial void OnSIFFrequencyChanging(Nullable<global::System.Int32> value);
		partial void OnSIFFrequencyChanged();
	
		#endregion

		#region Navigation Properties

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[XmlIgnoreAttribute()]
		[SoapIgnoreAttribute()]
		[DataMemberAttribute()]
		[EdmRelationshipNavigationPropertyAttribute("AlignDataModel", "FK_RFFlatnessValues_RFFlatness", "RFFlatnessValue")]
		public EntityCollection<RFFlatnessValue> RFFlatnessValues
		{
			// XmlSerializer and SOAP serialization skip this collection, while DataContract
			// serialization includes it. IsReference on both classes lets each RFFlatnessValue
			// point back at this record without repeating it.
			get
			{
				// Returns the RFFlatnessValue rows at the many end of
				// FK_RFFlatnessValues_RFFlatness. The relationship name must match the string in
				// RFFlatnessValue.RFFlatness for both ends to meet.
				return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<RFFlatnessValue>("AlignDataModel.FK_RFFlatnessValues_RFFlatness", "RFFlatnessValue");
			}
			set
			{
				// A null assignment is ignored and leaves the current collection in place; a
				// non-null one is attached as this record's collection for the relationship.
				if ((value != null))
				{
					((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<RFFlatnessValue>("AlignDataModel.FK_RFFlatnessValues_RFFlatness", "RFFlatnessValue", value);
				}
			}
		}

		#endregion
	}
}
