/*
 * Holds one double in the values list of an RFFlatness record, keyed by the pair of ParentID and
 * Index and linked to its parent through the FK_RFFlatnessValues_RFFlatness relationship. It
 * follows the same setter sequence as the other entities here, with equality guards only on the
 * two key members. Besides ParentID, it carries an RFFlatness_Id member, and this class does not
 * keep the two in step with each other or with the linked RFFlatness.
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
	[EdmEntityTypeAttribute(NamespaceName="AlignDataModel", Name="RFFlatnessValue")]
	[global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
	[global::System.Serializable]
	public partial class RFFlatnessValue : EntityObject
	{
		#region Factory Method
	
		/// <summary>
		/// Create a new RFFlatnessValue object.
		/// </summary>
		/// <param name="parentID">Initial value of the ParentID property.</param>
		/// <param name="index">Initial value of the Index property.</param>
		/// <param name="value">Initial value of the Value property.</param>
		/// <param name="rFFlatness_Id">Initial value of the RFFlatness_Id property.</param>
		public static RFFlatnessValue CreateRFFlatnessValue(global::System.Int32 parentID, global::System.Int32 index, global::System.Double value, global::System.Int32 rFFlatness_Id)
		{
			// ParentID and Index start at 0, so for parentID 0 and index 0 the key setters skip
			// their hooks. Value and RFFlatness_Id have no guard and always run theirs.
			RFFlatnessValue rFFlatnessValue = new RFFlatnessValue();
			rFFlatnessValue.ParentID = parentID;
			rFFlatnessValue.Index = index;
			rFFlatnessValue.Value = value;
			rFFlatnessValue.RFFlatness_Id = rFFlatness_Id;
			return rFFlatnessValue;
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
				// The guard stops a reassignment of the current key value from running hooks or
				// reporting a change. Index uses the same guard, and together the two values, such
				// as ParentID 4 with Index 7, form the row's key.
				if (this._ParentID != value)
				{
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
				// There is no equality check here, so writing the same Value twice reports two
				// changes.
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
				// The value is stored as given, with no check against ParentID or against the ID
				// of the linked RFFlatness.
				this.OnRFFlatness_IdChanging(value);
				this.ReportPropertyChanging("RFFlatness_Id");
				this._RFFlatness_Id = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("RFFlatness_Id");
				this.OnRFFlatness_IdChanged();
			}
		}
		private global::System.Int32 _RFFlatness_Id;
		partial void OnRFFlatness_IdChanging(global::System.Int32 value);
		partial void OnRFFlatness_IdChanged();
	
		#endregion

		#region Navigation Properties

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[XmlIgnoreAttribute()]
		[SoapIgnoreAttribute()]
		[DataMemberAttribute()]
		[EdmRelationshipNavigationPropertyAttribute("AlignDataModel", "FK_RFFlatnessValues_RFFlatness", "RFFlatness")]
		public RFFlatness RFFlatness
		{
			get
			{
				// Returns the RFFlatness at the single end of the relationship, or null when no
				// parent is attached or loaded.
				return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<RFFlatness>("AlignDataModel.FK_RFFlatnessValues_RFFlatness", "RFFlatness").Value;
			}
			set
			{
				((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<RFFlatness>("AlignDataModel.FK_RFFlatnessValues_RFFlatness", "RFFlatness").Value = value;
			}
		}

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[BrowsableAttribute(false)]
		[DataMemberAttribute()]
		public EntityReference<RFFlatness> RFFlatnessReference
		{
			get
			{
				// Exposes the reference object itself, through which the parent can be loaded or
				// its key read. BrowsableAttribute(false) keeps it out of property grids.
				return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<RFFlatness>("AlignDataModel.FK_RFFlatnessValues_RFFlatness", "RFFlatness");
			}
			set
			{
				// A null assignment is ignored; a non-null one is attached as this entity's
				// reference for the relationship.
				if ((value != null))
				{
					((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<RFFlatness>("AlignDataModel.FK_RFFlatnessValues_RFFlatness", "RFFlatness", value);
				}
			}
		}

		#endregion
	}
}
