/*
 * Holds one probe correction filter coefficient as a tracked entity: a double Value stored under
 * the composite key of ParentID plus Index, and linked to its owning ProbeRow through the
 * FK_ProbeCorrectionFilterCoeffsValues_Probes relationship. Every scalar setter runs the same
 * steps in order: a Changing hook, a change report, the store, a Changed report, then a Changed
 * hook. The two key setters skip all of these steps when the value is unchanged. Probe and
 * ProbeReference both resolve through the RelationshipManager, using the relationship and role
 * names that ProbeRow uses for the other end.
 */
namespace Agilent.SAPhysics.AlignData.CalFiles
{
	using System;
	using System.ComponentModel;
	using System.Data.Entity.Core.Objects.DataClasses;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;

	/// <summary>
	/// No Metadata Documentation available.
	/// </summary>
	[EdmEntityTypeAttribute(NamespaceName="AlignDataModel", Name="ProbeCorrectionFilterCoeffsValue")]
	[global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
	[global::System.Serializable]
	public partial class ProbeCorrectionFilterCoeffsValue : EntityObject
	{
		#region Factory Method
	
		/// <summary>
		/// Create a new ProbeCorrectionFilterCoeffsValue object.
		/// </summary>
		/// <param name="parentID">Initial value of the ParentID property.</param>
		/// <param name="index">Initial value of the Index property.</param>
		/// <param name="value">Initial value of the Value property.</param>
		public static ProbeCorrectionFilterCoeffsValue CreateProbeCorrectionFilterCoeffsValue(global::System.Int32 parentID, global::System.Int32 index, global::System.Double value)
		{
			// ParentID and Index start at 0, so a factory call with parentID 0 or index 0 is
			// stopped by that key's equality guard and reports no change for it. With parentID 3
			// and index 2, both key setters run their hooks and change reports.
			ProbeCorrectionFilterCoeffsValue probeCorrectionFilterCoeffsValue = new ProbeCorrectionFilterCoeffsValue();
			probeCorrectionFilterCoeffsValue.ParentID = parentID;
			probeCorrectionFilterCoeffsValue.Index = index;
			probeCorrectionFilterCoeffsValue.Value = value;
			return probeCorrectionFilterCoeffsValue;
		}

		#endregion

		#region Primitive Properties
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
		[DataMember()]
		public global::System.Int32 ParentID
		{
			get
			{
				return this._ParentID;
			}
			set
			{
				// The equality guard makes reassigning the current key value a no-op, with no
				// hooks and nothing reported to change tracking.
				if (this._ParentID != value)
				{
					// The Changing hook receives the new value while _ParentID still holds the old
					// one; if no other part of this partial class implements the hook, the call
					// compiles away.
					this.OnParentIDChanging(value);
					this.ReportPropertyChanging("ParentID");
					this._ParentID = StructuralObject.SetValidValue(value);
					this.ReportPropertyChanged("ParentID");
					this.OnParentIDChanged();
				}
			}
		}
		private global::System.Int32 _ParentID;
		partial void OnParentIDChanging(global::System.Int32 value);
		partial void OnParentIDChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
		[DataMember()]
		public global::System.Int32 Index
		{
			get
			{
				return this._Index;
			}
			set
			{
				if (this._Index != value)
				{
					this.OnIndexChanging(value);
					this.ReportPropertyChanging("Index");
					this._Index = StructuralObject.SetValidValue(value);
					this.ReportPropertyChanged("Index");
					this.OnIndexChanged();
				}
			}
		}
		private global::System.Int32 _Index;
		partial void OnIndexChanging(global::System.Int32 value);
		partial void OnIndexChanged();
	
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
		[DataMember()]
		public global::System.Double Value
		{
			get
			{
				return this._Value;
			}
			set
			{
				// Unlike the two key setters, Value has no equality check, so assigning the same
				// number again still runs both hooks and both change reports.
				this.OnValueChanging(value);
				this.ReportPropertyChanging("Value");
				this._Value = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("Value");
				this.OnValueChanged();
			}
		}
		private global::System.Double _Value;
		partial void OnValueChanging(global::System.Double value);
		partial void OnValueChanged();
	
		#endregion

		#region Navigation Properties

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[XmlIgnoreAttribute()]
		[SoapIgnoreAttribute()]
		[DataMemberAttribute()]
		[EdmRelationshipNavigationPropertyAttribute("AlignDataModel", "FK_ProbeCorrectionFilterCoeffsValues_Probes", "Probe")]
		public ProbeRow Probe
		{
			get
			{
				// Returns the ProbeRow at the Probe role of the relationship, or null when none is
				// attached or loaded. The relationship name must match the string in ProbeRow's
				// collection exactly for the two ends to meet.
				return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<ProbeRow>("AlignDataModel.FK_ProbeCorrectionFilterCoeffsValues_Probes", "Probe").Value;
			}
			set
			{
				((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<ProbeRow>("AlignDataModel.FK_ProbeCorrectionFilterCoeffsValues_Probes", "Probe").Value = value;
			}
		}

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[BrowsableAttribute(false)]
		[DataMemberAttribute()]
		public EntityReference<ProbeRow> ProbeReference
		{
			get
			{
				return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<ProbeRow>("AlignDataModel.FK_ProbeCorrectionFilterCoeffsValues_Probes", "Probe");
			}
			set
			{
				// A null assignment is ignored and leaves the existing reference in place; a
				// non-null one is attached as this entity's reference for the relationship.
				if ((value != null))
				{
					((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<ProbeRow>("AlignDataModel.FK_ProbeCorrectionFilterCoeffsValues_Probes", "Probe", value);
				}
			}
		}

		#endregion
	}
}
