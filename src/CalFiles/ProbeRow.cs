/*
 * Describes one probe as a tracked entity keyed by UniqueID alone. It carries model and serial
 * number strings that may not be null, an input port, and optional settings such as attenuation,
 * gain, impedance and coupling. CreateProbeRow fills the required members and leaves ProbeID and
 * every nullable member at its field default. Each scalar setter runs a Changing hook, a change
 * report, the store, a Changed report and a Changed hook, in that order; only the UniqueID setter
 * checks for an unchanged value first. The probe's coefficient rows are reached through
 * ProbeCorrectionFilterCoeffsValues, the collection end of the relationship whose single end is
 * ProbeCorrectionFilterCoeffsValue.Probe.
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
	[EdmEntityTypeAttribute(NamespaceName="AlignDataModel", Name="ProbeRow")]
	[global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
	[global::System.Serializable]
	public partial class ProbeRow : EntityObject
	{
		#region Fields

		/// <summary>
		/// _ProbeID begins at -1 rather than 0, so a ProbeRow that never had ProbeID assigned reads
		/// back -1. ProbeID is not part of the entity key.
		/// </summary>
		private int _ProbeID = -1;

		#endregion
		#region Factory Method
	
		/// <summary>
		/// Create a new ProbeRow object.
		/// </summary>
		/// <param name="probeModel">Initial value of the ProbeModel property.</param>
		/// <param name="probeSerialNumber">Initial value of the ProbeSerialNumber property.</param>
		/// <param name="inputPort">Initial value of the InputPort property.</param>
		/// <param name="uniqueID">Initial value of the UniqueID property.</param>
		public static ProbeRow CreateProbeRow(global::System.String probeModel, global::System.String probeSerialNumber, global::System.Int32 inputPort, global::System.Int32 uniqueID)
		{
			// ProbeID is not set here, so a row built this way keeps ProbeID at -1. UniqueID
			// starts at 0, so passing uniqueID 0 is caught by the equality guard and no change is
			// reported for it.
			ProbeRow probeRow = new ProbeRow();
			probeRow.ProbeModel = probeModel;
			probeRow.ProbeSerialNumber = probeSerialNumber;
			probeRow.InputPort = inputPort;
			probeRow.UniqueID = uniqueID;
			return probeRow;
		}

		#endregion
		#region Primitive Properties
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Int32 ProbeID
		{
			get
			{
				return this._ProbeID;
			}
			set
			{
				// There is no equality guard here: assigning -1 to a fresh row still raises both
				// hooks and both change reports.
				this.OnProbeIDChanging(value);
				this.ReportPropertyChanging("ProbeID");
				this._ProbeID = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("ProbeID");
				this.OnProbeIDChanged();
			}
		}
		partial void OnProbeIDChanging(global::System.Int32 value);
		partial void OnProbeIDChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMemberAttribute()]
		public global::System.String ProbeModel
		{
			get
			{
				return this._ProbeModel;
			}
			set
			{
				this.OnProbeModelChanging(value);
				this.ReportPropertyChanging("ProbeModel");
				// With false as the second argument, SetValidValue rejects a null string with an
				// exception. ProbeModel must therefore be non-null at every assignment, including
				// the one made by CreateProbeRow.
				this._ProbeModel = StructuralObject.SetValidValue(value, false);
				this.ReportPropertyChanged("ProbeModel");
				this.OnProbeModelChanged();
			}
		}
		private global::System.String _ProbeModel;
		partial void OnProbeModelChanging(global::System.String value);
		partial void OnProbeModelChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMemberAttribute()]
		public global::System.String ProbeSerialNumber
		{
			get
			{
				return this._ProbeSerialNumber;
			}
			set
			{
				this.OnProbeSerialNumberChanging(value);
				this.ReportPropertyChanging("ProbeSerialNumber");
				// ProbeSerialNumber follows the same non-null rule as ProbeModel. The Changing
				// hook and the change report have already run by the time a null is rejected here.
				this._ProbeSerialNumber = StructuralObject.SetValidValue(value, false);
				this.ReportPropertyChanged("ProbeSerialNumber");
				this.OnProbeSerialNumberChanged();
			}
		}
		private global::System.String _ProbeSerialNumber;
		partial void OnProbeSerialNumberChanging(global::System.String value);
		partial void OnProbeSerialNumberChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public Nullable<global::System.Double> Attenuation
		{
			get
			{
				return this._Attenuation;
			}
			set
			{
				this.OnAttenuationChanging(value);
				this.ReportPropertyChanging("Attenuation");
				// For Nullable<double>, SetValidValue passes the value through, so an assigned
				// null is stored and reads back as null.
				this._Attenuation = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Attenuation");
				this.OnAttenuationChanged();
			}
		}
		private Nullable<global::System.Double> _Attenuation;
		partial void OnAttenuationChanging(Nullable<global::System.Double> value);
		partial void OnAttenuationChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public global::System.String Coupling
		{
			get
			{
				return this._Coupling;
			}
			set
			{
				this.OnCouplingChanging(value);
				this.ReportPropertyChanging("Coupling");
				// The true argument allows null, so Coupling, unlike ProbeModel and
				// ProbeSerialNumber, may be cleared.
				this._Coupling = StructuralObject.SetValidValue(value, true);
				this.ReportPropertyChanged("Coupling");
				this.OnCouplingChanged();
			}
		}
		private global::System.String _Coupling;
		partial void OnCouplingChanging(global::System.String value);
		partial void OnCouplingChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public Nullable<global::System.Boolean> Differential
		{
			get
			{
				return this._Differential;
			}
			set
			{
				this.OnDifferentialChanging(value);
				this.ReportPropertyChanging("Differential");
				// Differential has three possible states: true, false, or null when never set.
				this._Differential = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Differential");
				this.OnDifferentialChanged();
			}
		}
		private Nullable<global::System.Boolean> _Differential;
		partial void OnDifferentialChanging(Nullable<global::System.Boolean> value);
		partial void OnDifferentialChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public Nullable<global::System.Double> Impedance
		{
			get
			{
				return this._Impedance;
			}
			set
			{
				this.OnImpedanceChanging(value);
				this.ReportPropertyChanging("Impedance");
				this._Impedance = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Impedance");
				this.OnImpedanceChanged();
			}
		}
		private Nullable<global::System.Double> _Impedance;
		partial void OnImpedanceChanging(Nullable<global::System.Double> value);
		partial void OnImpedanceChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public Nullable<global::System.Double> OffsetSlope
		{
			get
			{
				return this._OffsetSlope;
			}
			set
			{
				this.OnOffsetSlopeChanging(value);
				this.ReportPropertyChanging("OffsetSlope");
				this._OffsetSlope = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("OffsetSlope");
				this.OnOffsetSlopeChanged();
			}
		}
		private Nullable<global::System.Double> _OffsetSlope;
		partial void OnOffsetSlopeChanging(Nullable<global::System.Double> value);
		partial void OnOffsetSlopeChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public Nullable<global::System.Int32> MeasuredOffsetDac
		{
			get
			{
				return this._MeasuredOffsetDac;
			}
			set
			{
				this.OnMeasuredOffsetDacChanging(value);
				this.ReportPropertyChanging("MeasuredOffsetDac");
				// MeasuredOffsetDac is a nullable int, unlike the nullable double members around
				// it; null and 0 are distinct stored values.
				this._MeasuredOffsetDac = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("MeasuredOffsetDac");
				this.OnMeasuredOffsetDacChanged();
			}
		}
		private Nullable<global::System.Int32> _MeasuredOffsetDac;
		partial void OnMeasuredOffsetDacChanging(Nullable<global::System.Int32> value);
		partial void OnMeasuredOffsetDacChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public Nullable<global::System.Double> Calibrated
		{
			get
			{
				return this._Calibrated;
			}
			set
			{
				this.OnCalibratedChanging(value);
				this.ReportPropertyChanging("Calibrated");
				this._Calibrated = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Calibrated");
				this.OnCalibratedChanged();
			}
		}
		private Nullable<global::System.Double> _Calibrated;
		partial void OnCalibratedChanging(Nullable<global::System.Double> value);
		partial void OnCalibratedChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public global::System.String Description
		{
			get
			{
				return this._Description;
			}
			set
			{
				this.OnDescriptionChanging(value);
				this.ReportPropertyChanging("Description");
				// Description accepts null, as Coupling does.
				this._Description = StructuralObject.SetValidValue(value, true);
				this.ReportPropertyChanged("Description");
				this.OnDescriptionChanged();
			}
		}
		private global::System.String _Description;
		partial void OnDescriptionChanging(global::System.String value);
		partial void OnDescriptionChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMemberAttribute()]
		public global::System.Int32 InputPort
		{
			get
			{
				return this._InputPort;
			}
			set
			{
				this.OnInputPortChanging(value);
				this.ReportPropertyChanging("InputPort");
				// InputPort is a required int with no range check in this class; a row that never
				// had it assigned holds 0.
				this._InputPort = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("InputPort");
				this.OnInputPortChanged();
			}
		}
		private global::System.Int32 _InputPort;
		partial void OnInputPortChanging(global::System.Int32 value);
		partial void OnInputPortChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
		[DataMemberAttribute()]
		public Nullable<global::System.Double> Gain
		{
			get
			{
				return this._Gain;
			}
			set
			{
				this.OnGainChanging(value);
				this.ReportPropertyChanging("Gain");
				this._Gain = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Gain");
				this.OnGainChanged();
			}
		}
		private Nullable<global::System.Double> _Gain;
		partial void OnGainChanging(Nullable<global::System.Double> value);
		partial void OnGainChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
		[DataMemberAttribute()]
		public global::System.Int32 UniqueID
		{
			get
			{
				return this._UniqueID;
			}
			set
			{
				// UniqueID is the only entity key of ProbeRow. This guard makes reassigning its
				// current value a no-op, with no hooks and no change reports.
				if (this._UniqueID != value)
				{
					this.OnUniqueIDChanging(value);
					this.ReportPropertyChanging("UniqueID");
					this._UniqueID = StructuralObject.SetValidValue(value);
					this.ReportPropertyChanged("UniqueID");
					this.OnUniqueIDChanged();
				}
			}
		}
		private global::System.Int32 _UniqueID;
		partial void OnUniqueIDChanging(global::System.Int32 value);
		partial void OnUniqueIDChanged();
	
		#endregion

		#region Navigation Properties

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[XmlIgnoreAttribute()]
		[SoapIgnoreAttribute()]
		[DataMemberAttribute()]
		[EdmRelationshipNavigationPropertyAttribute("AlignDataModel", "FK_ProbeCorrectionFilterCoeffsValues_Probes", "ProbeCorrectionFilterCoeffsValue")]
		public EntityCollection<ProbeCorrectionFilterCoeffsValue> ProbeCorrectionFilterCoeffsValues
		{
			// XmlSerializer and SOAP serialization skip this collection, while DataContract
			// serialization includes it. IsReference on both classes lets a probe and its
			// coefficient rows refer to each other without repeating objects.
			get
			{
				// Returns the ProbeCorrectionFilterCoeffsValue rows at the many end of
				// FK_ProbeCorrectionFilterCoeffsValues_Probes. Adding a row here and setting that
				// row's Probe both go through the same relationship, so each side reflects the
				// link.
				return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<ProbeCorrectionFilterCoeffsValue>("AlignDataModel.FK_ProbeCorrectionFilterCoeffsValues_Probes", "ProbeCorrectionFilterCoeffsValue");
			}
			set
			{
				// A null collection is ignored and leaves the current one in place; a non-null one
				// is attached as this entity's collection for the relationship.
				if ((value != null))
				{
					((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<ProbeCorrectionFilterCoeffsValue>("AlignDataModel.FK_ProbeCorrectionFilterCoeffsValues_Probes", "ProbeCorrectionFilterCoeffsValue", value);
				}
			}
		}

		#endregion
	}
}
