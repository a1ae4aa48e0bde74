/*
 * Reads and writes one calibration table of frequency-band attenuation rows through LINQ to SQL.
 * The entity class mapped to that table is generated at run time, so the same code can target a
 * table whose name comes from the file name, extension and current family. Initialize builds that
 * type once and closes each generic helper over it through reflection. The public GetRow, SetRow,
 * indexer and Indices then invoke those bindings under m_Lock, and the helpers take a further lock
 * on the database connection. Rows for indices the table lacks wait in m_pendingAdds until
 * AddNewIndexes queues them as inserts, and each successful SetFileRow raises ItemChanged when it
 * has subscribers.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
	// A VW Multiplier Input attenuation calfile
	public class VWMultiplierInputAttenuationCalFile : BaseCalFile
	{
		/// <summary>
		/// Name of the table the generated type maps to. BuildCalTableType records it, and the raw
		/// DELETE and SELECT statements in the Copy helpers use it.
		/// </summary>
		private string m_InternalTableName;
		/// <summary>
		/// GetFileRow&lt;T&gt; closed over the generated table type. Initialize creates it and
		/// GetRow invokes it; it is null until Initialize has run.
		/// </summary>
		private MethodInfo m_GetRowGenericMethod;
		/// <summary>
		/// SetFileRow&lt;T&gt; closed over the generated type and invoked by SetRow.
		/// </summary>
		private MethodInfo m_SetRowGenericMethod;
		/// <summary>
		/// GetIndices&lt;T&gt; closed over the generated type and invoked by the Indices property.
		/// </summary>
		private MethodInfo m_GetIndicesGenericMethod;
		/// <summary>
		/// Rows set for indices the table does not yet hold, keyed by index. Entries are the
		/// caller's row objects themselves, not copies. AddNewIndexes turns them into inserts and
		/// ClearPendingAdds drops them.
		/// </summary>
		private Dictionary<int, VWMultiplierInputAttenuationRow> m_pendingAdds;

        /// <summary>
        /// Event handler called after the row has been changed
        /// </summary>
		public event ItemChangedEventHandler ItemChanged;
        /// <summary>
        /// Event handler called after Blank
        /// </summary>
        public event BlankedEventHandler Blanked;
		
		/// <summary>
		/// Its members name the row fields in the same order as the properties of
		/// VWMultiplierInputAttenuationRow.
		/// </summary>
		public enum MixerStateColumn
		{
			StartFrequency,
			StopFrequency,
			MixingMode,
			MMM_Multiplier1,
			MMM_Multiplier2,
			VDubbya_Multiplier3,
			LOHarmonicNumber,
			AttenuationType,
			IFType,
			Value,
			TemperatureType,
			Temperature,
            DetectorValue
		}

        /// <summary>
        /// Delegate for the event ItemChanged
        /// </summary>
		public delegate void ItemChangedEventHandler(object sender, VWMultiplierInputAttenuationChangedEventArgs e);
        /// <summary>
        /// Delegate for the event Blanked
        /// </summary>
        public delegate void BlankedEventHandler(object sender);

		/// <summary>
		/// This defines all the information available for a given index
		/// </summary>
		public class VWMultiplierInputAttenuationRow
		{
			/// <summary>
			/// False only for rows made by the parameterless constructor, or cloned from one.
			/// GetFileRow returns such a row as its not-found result, and the indexer turns it into
			/// an exception.
			/// </summary>
			private bool m_RowFound;

			public enum MixerState
			{
				Normal,
				Alternate,
				Mix322_5,
				Mix9922_5,
			}
			public enum Multiplier1Setting
			{
				x0,
				x1,
				x2,
				x3
			}
			/// <summary>
			/// Stored in the table as a bit: x2 is written as true and x1 as false, and CopyTo and
			/// the table-row constructor convert in both directions.
			/// </summary>
			public enum Multiplier2Setting
			{
				x1,
				x2,
			}
			public enum AttenuationTypeSetting
			{
				Peak,
				Min,
				Max,
			}
			public enum IFTypeSetting
			{
				Swept,
				Dif40,
				DifB2X,
				DifH1G,
				DifExternal,
			}
			public enum TemperatureTypeSetting
			{
				Room,
				Hot,
				Cold,
			}
			#region Public Members
			public double StartFrequency { get; set; }
			public double StopFrequency { get; set; }
			public MixerState MixingMode { get; set; }
			public Multiplier1Setting MMM_Multiplier1 { get; set; }
			public Multiplier2Setting MMM_Multiplier2 { get; set; }
			/// <summary>
			/// Uses the same two-value Multiplier2Setting type and the same bit mapping as
			/// MMM_Multiplier2.
			/// </summary>
			public Multiplier2Setting VDubbya_Multiplier3 { get; set; }
			public int LOHarmonicNumber { get; set; }
			public AttenuationTypeSetting AttenuationType { get; set; }
			public IFTypeSetting IFType { get; set; }
			public double Value { get; set; }
			public TemperatureTypeSetting TemperatureType { get; set; }
			/// <summary>
			/// Set to NaN by the table-row constructor when the column is null.
			/// </summary>
			public double Temperature { get; set; }
            /// <summary>
            /// Set to zero by the table-row constructor when the column is null.
            /// </summary>
            public double DetectorValue { get; set; }
			public bool RowFound
			{
				get
				{
					return m_RowFound;
				}
			}
			#endregion

			#region Constructor
			/// <summary>
			/// Leaves every value at its default and RowFound false, which is the not-found marker
			/// GetFileRow relies on.
			/// </summary>
			public VWMultiplierInputAttenuationRow()
			{
				m_RowFound = false;
			}

			/// <summary>
			/// Builds a row from explicit values and marks it found, so it can be passed to SetRow
			/// as a new or changed entry.
			/// </summary>
			public VWMultiplierInputAttenuationRow(
				double StartFrequencyIn,
				double StopFrequencyIn,
				MixerState MixingModeIn,
				Multiplier1Setting MMM_Multiplier1In,
				Multiplier2Setting MMM_Multiplier2In,
				Multiplier2Setting VDubbya_Multiplier3In,
				int LOHarmonicNumberIn,
				AttenuationTypeSetting AttenuationTypeIn,
				IFTypeSetting IFTypeIn,
				double ValueIn,
				TemperatureTypeSetting TemperatureTypeIn,
				double TemperatureIn,
				double DetectorValueIn
				)
			{
				StartFrequency = StartFrequencyIn;
				StopFrequency = StopFrequencyIn;
				MixingMode = MixingModeIn;
				MMM_Multiplier1 = MMM_Multiplier1In;
				MMM_Multiplier2 = MMM_Multiplier2In;
				VDubbya_Multiplier3 = VDubbya_Multiplier3In;
				LOHarmonicNumber = LOHarmonicNumberIn;
				AttenuationType = AttenuationTypeIn;
				IFType = IFTypeIn;
				Value = ValueIn;
				TemperatureType = TemperatureTypeIn;
				Temperature = TemperatureIn;
                DetectorValue = DetectorValueIn;
				m_RowFound = true;
			}

			/// <summary>
			/// Converts a table entity into a row. Text columns are parsed with Enum.TryParse and
			/// fall back to the first member of each enum when the text is null or names no member;
			/// for example, a MixingMode of "Mixed" becomes Normal. Bits become x2 for true and x1
			/// for false. Null TemperatureType, Temperature and DetectorValue columns become Room,
			/// NaN and zero.
			/// </summary>
			public VWMultiplierInputAttenuationRow(IVWMultiplierInputAttenuationCalTable tableRow)
			{
				StartFrequency = tableRow.StartFrequency;
				StopFrequency = tableRow.StopFrequency;
				if (Enum.TryParse(tableRow.MixingMode, out MixerState fromMixerState))
				{
					MixingMode = fromMixerState;
				}
				else
				{
					MixingMode = MixerState.Normal;
				}
				if (Enum.TryParse(tableRow.MMM_Multiplier1, out Multiplier1Setting fromMultiplier1Setting))
				{
					MMM_Multiplier1 = fromMultiplier1Setting;
				}
				else
				{
					MMM_Multiplier1 = Multiplier1Setting.x0;
				}
				if (tableRow.MMM_Multiplier2)
				{
					MMM_Multiplier2 = Multiplier2Setting.x2;
				}
				else
				{
					MMM_Multiplier2 = Multiplier2Setting.x1;
				}
				if (tableRow.VDubbya_Multiplier3)
				{
					VDubbya_Multiplier3 = Multiplier2Setting.x2;
				}
				else
				{
					VDubbya_Multiplier3 = Multiplier2Setting.x1;
				}
				LOHarmonicNumber = tableRow.LOHarmonicNumber;
				if (Enum.TryParse(tableRow.AttenuationType, out AttenuationTypeSetting fromAttenuationTypeSetting))
				{
					AttenuationType = fromAttenuationTypeSetting;
				}
				else
				{
					AttenuationType = AttenuationTypeSetting.Peak;
				}
				if (Enum.TryParse(tableRow.IFType, out IFTypeSetting fromIfTypeSetting))
				{
					IFType = fromIfTypeSetting;
				}
				else
				{
					IFType = IFTypeSetting.Swept;
				}
				Value = tableRow.Value;
				if (tableRow.TemperatureType != null)
				{
					if (Enum.TryParse(tableRow.TemperatureType, out TemperatureTypeSetting fromTemperatureTypeSetting))
					{
						TemperatureType = fromTemperatureTypeSetting;

					}
					else
					{
						TemperatureType = TemperatureTypeSetting.Room;
					}
				}
				else
				{
					TemperatureType = TemperatureTypeSetting.Room;
				}
				if (tableRow.Temperature.HasValue)
				{
					Temperature = tableRow.Temperature.Value;
				}
				else
				{
					Temperature = double.NaN; //Note: Use NaN for results without a valid temperature ie. ones that were not found while tuning.
				}
				if(tableRow.DetectorValue.HasValue)
				{
					DetectorValue = tableRow.DetectorValue.Value;
				}
				else
				{
					DetectorValue = 0;
				}
				m_RowFound = true;

			}

			/// <summary>
			/// Member-by-member copy that includes the found flag. The private field can be set in
			/// the initializer because this code is inside the same class.
			/// </summary>
			public VWMultiplierInputAttenuationRow Clone()
			{
				return new VWMultiplierInputAttenuationRow()
				{
					StartFrequency = this.StartFrequency,
					StopFrequency = this.StopFrequency,
					MixingMode = this.MixingMode,
					MMM_Multiplier1 = this.MMM_Multiplier1,
					MMM_Multiplier2 = this.MMM_Multiplier2,
					VDubbya_Multiplier3 = this.VDubbya_Multiplier3,
					LOHarmonicNumber = this.LOHarmonicNumber,
					AttenuationType = this.AttenuationType,
					IFType = this.IFType,
					Value = this.Value,
					TemperatureType = this.TemperatureType,
					Temperature = this.Temperature,
                    DetectorValue = this.DetectorValue,
					m_RowFound = this.m_RowFound
				};
			}
			/// <summary>
			/// Writes this row into a table entity without touching its Index, so callers set Index
			/// themselves on new entities. Enums are stored by name through ToString, the same form
			/// the table-row constructor parses back. Temperature and DetectorValue are narrowed
			/// from double to float to fit the nullable float columns.
			/// </summary>
			public void CopyTo(IVWMultiplierInputAttenuationCalTable tableRow)
			{
				tableRow.StartFrequency = StartFrequency;
				tableRow.StopFrequency = StopFrequency;
				tableRow.MixingMode = MixingMode.ToString();
				tableRow.MMM_Multiplier1 = MMM_Multiplier1.ToString();
				// x2 maps to true; every other value, including one outside the enum, maps to
				// false.
				switch (MMM_Multiplier2)
				{
					case Multiplier2Setting.x2:
						tableRow.MMM_Multiplier2 = true;
						break;
					default:
						tableRow.MMM_Multiplier2 = false;
						break;
				}
				switch (VDubbya_Multiplier3)
				{
					case Multiplier2Setting.x2:
						tableRow.VDubbya_Multiplier3 = true;
						break;
					default:
						tableRow.VDubbya_Multiplier3 = false;
						break;
				}
				tableRow.LOHarmonicNumber = LOHarmonicNumber;
				tableRow.AttenuationType = AttenuationType.ToString();
				tableRow.IFType = IFType.ToString();
				tableRow.Value = Value;
				tableRow.TemperatureType = TemperatureType.ToString();
				tableRow.Temperature = (float)Temperature;
				tableRow.DetectorValue = (float)DetectorValue;
			}
			#endregion Public members
		}
		
		#region Constructors
		/// <summary>
		/// Creates only the pending-add store. The table type and the reflected helpers are built
		/// lazily by Initialize on first access.
		/// </summary>
		public VWMultiplierInputAttenuationCalFile() : base()
		{
			m_pendingAdds = new Dictionary<int, VWMultiplierInputAttenuationRow>();
		}
		#endregion Constructors
		#region Indexers

		/// <summary>
		/// Get throws IndexOutOfRangeException when the index is neither in the table nor pending.
		/// Set passes addRow false, so it can only replace an existing or pending row and throws
		/// for any other index; SetRow with addRow true is needed to create one.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public VWMultiplierInputAttenuationRow this [int index]
		{
			get
			{
				VWMultiplierInputAttenuationRow tempRow = this.GetRow(index);
				if (!tempRow.RowFound)
				{
					throw new IndexOutOfRangeException("Index was not found in the cal file");
				}
				return tempRow;
			}
			set
			{
				if (!this.SetRow(index, value, false))
				{
					throw new IndexOutOfRangeException("Index was not found in the cal file");
				}
			}
		}
		/// <summary>
		/// Returns the table's indices followed by those still pending. Returns null when no
		/// database connection is set, and in that case Initialize is not called.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public List<int> Indices
		{
			get
			{
				lock (m_Lock)
				{
					{
						if (m_DatabaseConnection != null)
						{
							Initialize();
							return (List<int>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
						}
					}
				}
				return null;
			}
		}
		#endregion Indexers

		#region Helpers
		/// <summary>
		/// Runs until m_Initialized is set. It opens a DataContext on the connection, picks the
		/// table name, settles the value column, builds the mapped type and closes each generic
		/// helper over it. With file name "Cal", extension "_Ext" and a current family "F" listed
		/// in m_FamilyList, the table is "Cal_Ext_F"; a family not in the list leaves it "Cal_Ext".
		/// </summary>
		protected override void Initialize()
		{
			if (!m_Initialized)
			{
				m_dataBase = new DataContext(m_DatabaseConnection);
				string tableName = m_FileName + m_FileNameExtension;
				if (m_FamilyList != null && m_CurrentFamily != null)
				{
					if (m_FamilyList.Contains(m_CurrentFamily))
					{
						tableName = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
					}
				}
				// The value column is settled before the type is built, because BuildCalTableType
				// names the Value column from m_CurrentValueColumn. A CurrentValueColumn that is
				// already set is kept, and a null or empty DefaultValueColumn falls back to
				// "Value".
				if (CurrentValueColumn == null)
				{
					if (DefaultValueColumn == null || DefaultValueColumn.Equals(""))
					{
						CurrentValueColumn = "Value";
					}
					else
					{
						CurrentValueColumn = DefaultValueColumn;

					}
				}
				m_GenCalTableType = BuildCalTableType(tableName);
                // Each helper is looked up by name among instance methods, public or not. Looking
                // up Copy by name alone would match two overloads, so that lookup passes the
                // SqlConnection parameter list, and only that overload is bound.
                MethodInfo GetRowMethod = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("GetFileRow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_GetRowGenericMethod = GetRowMethod.MakeGenericMethod(m_GenCalTableType);
                MethodInfo SetRowMethod = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("SetFileRow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_SetRowGenericMethod = SetRowMethod.MakeGenericMethod(m_GenCalTableType);
                MethodInfo AddNewIndexesMethod = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("AddNewIndexes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_AddNewIndexesGenericMethod = AddNewIndexesMethod.MakeGenericMethod(m_GenCalTableType);
                MethodInfo CopyMethod = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("Copy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(SqlConnection) }, null);
				m_CopyGenericMethod = CopyMethod.MakeGenericMethod(m_GenCalTableType);
                MethodInfo NotifyAllMethod = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("NotifyAll", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_NotifyAllGenericMethod = NotifyAllMethod.MakeGenericMethod(m_GenCalTableType);
                MethodInfo GetIndicesMethod = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("GetIndices", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_GetIndicesGenericMethod = GetIndicesMethod.MakeGenericMethod(m_GenCalTableType);
                MethodInfo GetInternalTableMethod = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("GetInternalTable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_GetInternalTableGenericMethod = GetInternalTableMethod.MakeGenericMethod(m_GenCalTableType);
                MethodInfo BlankInfo = typeof(VWMultiplierInputAttenuationCalFile).GetMethod("Blank", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_BlankGenericMethod = BlankInfo.MakeGenericMethod(m_GenCalTableType);
				// Set last, so an exception while building leaves the instance uninitialized and
				// the next call tries again.
				m_Initialized = true;
            }
		}
		/// <summary>
		/// Emits a public type named after the table into a new run-only dynamic assembly. The type
		/// implements IVWMultiplierInputAttenuationCalTable with one field-backed property per
		/// column and carries LINQ to SQL Table and Column attributes, so a DataContext can query
		/// and update it. Each call creates a separate assembly.
		/// </summary>
		private Type BuildCalTableType(string tableName)
		{
			m_InternalTableName = tableName;
			AssemblyName assemblyName = new AssemblyName("GenericCalTable");
            TypeBuilder tb = AppDomain.CurrentDomain.
			DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run).
			DefineDynamicModule(assemblyName.Name).
		    DefineType(tableName, TypeAttributes.Public);

		    // Needed to provide the required methods
			tb.AddInterfaceImplementation(typeof(IVWMultiplierInputAttenuationCalTable));

			// Index has no column Name, so LINQ to SQL maps it to a column named after the
			// property. It is the primary key, and the compiled query filters on it.
			PropertyBuilder pIndex = BuildFieldAndProperty(tb, "Index", typeof(Int32));
			PropertyBuilder pStartFrequency = BuildFieldAndProperty(tb, "StartFrequency", typeof(double));
			PropertyBuilder pStopFrequency = BuildFieldAndProperty(tb, "StopFrequency", typeof(double));
			PropertyBuilder pMixingMode = BuildFieldAndProperty(tb, "MixingMode", typeof(string));
			PropertyBuilder pMMM_Multiplier1 = BuildFieldAndProperty(tb, "MMM_Multiplier1", typeof(string));
			PropertyBuilder pMMM_Multiplier2 = BuildFieldAndProperty(tb, "MMM_Multiplier2", typeof(bool));
			PropertyBuilder pVDubbya_Multiplier3 = BuildFieldAndProperty(tb, "VDubbya_Multiplier3", typeof(bool));
			PropertyBuilder pLOHarmonicNumber = BuildFieldAndProperty(tb, "LOHarmonicNumber", typeof(int));
			PropertyBuilder pAttenuationType = BuildFieldAndProperty(tb, "AttenuationType", typeof(string));
			PropertyBuilder pIFType = BuildFieldAndProperty(tb, "IFType", typeof(string));
			PropertyBuilder pValue = BuildFieldAndProperty(tb, "Value", typeof(double));
			PropertyBuilder pTemperatureType = BuildFieldAndProperty(tb, "TemperatureType", typeof(string));
			PropertyBuilder pTemperature = BuildFieldAndProperty(tb, "Temperature", typeof(Nullable<float>));
			PropertyBuilder pDetectorValue = BuildFieldAndProperty(tb, "DetectorValue", typeof(Nullable<float>));

			// Add the Table attribute to the class so LINQ will understand that this class represents a table and then it scan
			// check for the columns that it should be looking for.
			PropertyInfo[] TableAttributeProperties = typeof(TableAttribute).GetProperties();
			// The attribute's first reflected property is set to the table name.
			CustomAttributeBuilder TableCustomAttributeBuilder =
				new CustomAttributeBuilder(typeof(TableAttribute).GetConstructor(Type.EmptyTypes), new object[] { }, new PropertyInfo[] { TableAttributeProperties[0] }, new object[] { tableName });
			tb.SetCustomAttribute(TableCustomAttributeBuilder);
			// Set the attributes to be columns
			Type columnAttributeType = typeof(ColumnAttribute);
			// Each Storage value names the private field BuildFieldAndProperty defines as "m_"
			// plus the property name, which lets LINQ to SQL read and write the field directly.
			CustomAttributeBuilder indexColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType"), columnAttributeType.GetProperty("IsPrimaryKey") },
				new object[] { "m_Index", "Int NOT NULL", true });
			pIndex.SetCustomAttribute(indexColumnCustomAttributeBuilder);
			CustomAttributeBuilder StartFrequencyColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "StartFrequency", "m_StartFrequency", "Float NOT NULL" });
			pStartFrequency.SetCustomAttribute(StartFrequencyColumnCustomAttributeBuilder);
			CustomAttributeBuilder StopFrequencyColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "StopFrequency", "m_StopFrequency", "Float NOT NULL" });
			pStopFrequency.SetCustomAttribute(StopFrequencyColumnCustomAttributeBuilder);
			CustomAttributeBuilder MixingModeColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "MixingMode", "m_MixingMode", "nvarchar(50) NOT NULL" });
			pMixingMode.SetCustomAttribute(MixingModeColumnCustomAttributeBuilder);
			CustomAttributeBuilder MMM_Multiplier1ColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "MMM_Multiplier1", "m_MMM_Multiplier1", "nvarchar(10) NOT NULL" });
			pMMM_Multiplier1.SetCustomAttribute(MMM_Multiplier1ColumnCustomAttributeBuilder);
			CustomAttributeBuilder MMM_Multiplier2ColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "MMM_Multiplier2", "m_MMM_Multiplier2", "Bit NOT NULL" });
			pMMM_Multiplier2.SetCustomAttribute(MMM_Multiplier2ColumnCustomAttributeBuilder);
			CustomAttributeBuilder VDubbya_Multiplier3ColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "VDubbya_Multiplier3", "m_VDubbya_Multiplier3", "Bit NOT NULL" });
			pVDubbya_Multiplier3.SetCustomAttribute(VDubbya_Multiplier3ColumnCustomAttributeBuilder);
			CustomAttributeBuilder LOHarmonicNumberColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "LOHarmonicNumber", "m_LOHarmonicNumber", "Int NOT NULL" });
			pLOHarmonicNumber.SetCustomAttribute(LOHarmonicNumberColumnCustomAttributeBuilder);
			CustomAttributeBuilder AttentuationTypeColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "AttenuationType", "m_AttenuationType", "nchar(10) NOT NULL" });
			pAttenuationType.SetCustomAttribute(AttentuationTypeColumnCustomAttributeBuilder);
			CustomAttributeBuilder IFTypeColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "IFType", "m_IFType", "nvarchar(50) NOT NULL" });
			pIFType.SetCustomAttribute(IFTypeColumnCustomAttributeBuilder);
			// The Value property maps to whichever column m_CurrentValueColumn names, so one
			// generated type reads and writes that column under the property name Value.
			CustomAttributeBuilder ValueColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { m_CurrentValueColumn, "m_Value", "Float NOT NULL" });
			pValue.SetCustomAttribute(ValueColumnCustomAttributeBuilder);
			// TemperatureType, Temperature and DetectorValue are the only columns declared without
			// NOT NULL. The table-row constructor supplies Room, NaN and zero when they are null.
			CustomAttributeBuilder TemperatureTypeColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "TemperatureType", "m_TemperatureType", "nchar(10)" });
			pTemperatureType.SetCustomAttribute(TemperatureTypeColumnCustomAttributeBuilder);
			CustomAttributeBuilder TemperatureColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "Temperature", "m_Temperature", "Float" });
			pTemperature.SetCustomAttribute(TemperatureColumnCustomAttributeBuilder);
			CustomAttributeBuilder DetectorValueColumnCustomAttributeBuilder =
				new CustomAttributeBuilder(columnAttributeType.GetConstructor(Type.EmptyTypes), new object[] { },
				new PropertyInfo[] { columnAttributeType.GetProperty("Name"), columnAttributeType.GetProperty("Storage"), columnAttributeType.GetProperty("DbType") },
				new object[] { "DetectorValue", "m_DetectorValue", "Float" });
			pDetectorValue.SetCustomAttribute(DetectorValueColumnCustomAttributeBuilder);
			// Finalizes the builder; Initialize closes every generic helper over the returned
			// type.
			return tb.CreateType();
		}
		/// <summary>
		/// Defines a private field named "m_" plus the name, and a public virtual property whose
		/// accessors load and store that field. Each accessor is then mapped onto the interface
		/// accessor of the same name. The interface must declare both get_ and set_ for every name
		/// passed in, or GetMethod returns null for the override.
		/// </summary>
		private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
		{
			// Define the field for the property
			FieldBuilder fb = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);
			// Define the property
			PropertyBuilder pb = tb.DefineProperty(name, System.Reflection.PropertyAttributes.None, fieldType, null);
			// Define the set accessor
			MethodBuilder get_Method = tb.DefineMethod("set_" + name,
				MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.Public |
				MethodAttributes.SpecialName | MethodAttributes.NewSlot, typeof(void), new Type[] { fieldType });
			// Setter body: load this, load the value argument, store it into the field, return.
			ILGenerator methodIL = get_Method.GetILGenerator();
			methodIL.Emit(OpCodes.Ldarg_0);
			methodIL.Emit(OpCodes.Ldarg_1);
			methodIL.Emit(OpCodes.Stfld, fb);
			methodIL.Emit(OpCodes.Ret);
			pb.SetSetMethod(get_Method);
			// Important to tell the interface which method is the actually implementation of the interface
			tb.DefineMethodOverride(get_Method, typeof(IVWMultiplierInputAttenuationCalTable).GetMethod("set_" + name));

			MethodBuilder get_index_Method = tb.DefineMethod("get_" + name, 
				MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.Public |
				MethodAttributes.SpecialName | MethodAttributes.NewSlot, fieldType, new Type[] { });
			// Getter body: load this, load the field, return it.
			ILGenerator get_indexIL = get_index_Method.GetILGenerator();
			get_indexIL.Emit(OpCodes.Ldarg_0);
			get_indexIL.Emit(OpCodes.Ldfld, fb);
			get_indexIL.Emit(OpCodes.Ret);
			pb.SetGetMethod(get_index_Method);
			// Important to tell the interface which method is the actually implementation of the interface
			tb.DefineMethodOverride(get_index_Method, typeof(IVWMultiplierInputAttenuationCalTable).GetMethod("get_" + name));
			return pb;
		}

		/// <summary>
		/// Discards rows waiting to be inserted without writing them.
		/// </summary>
		protected override void ClearPendingAdds()
		{
			m_pendingAdds.Clear();
		}
		/// <summary>
		/// Reports whether ItemChanged has any subscriber.
		/// </summary>
		protected override bool ValidItemChangedHandler()
		{
			return ItemChanged != null;
		}
		/// <summary>
		/// Passes the caller's row object itself in the event arguments.
		/// </summary>
		private void SendItemChanged(int index, VWMultiplierInputAttenuationRow value)
		{
			if (ItemChanged != null)
			{
				ItemChanged(this, new VWMultiplierInputAttenuationChangedEventArgs(index, value));
			}
		}
		#endregion

		#region Calfile Access
		/// <summary>
		/// Returns the row for the index, or a row with RowFound false when there is none. It takes
		/// m_Lock and initializes before invoking the closed GetFileRow.
		/// </summary>
		public VWMultiplierInputAttenuationRow GetRow(int index)
		{
			lock (m_Lock)
			{
				Initialize();
				return (VWMultiplierInputAttenuationRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
			}
		}

		/// <summary>
		/// Returns true when the index was updated in the table, replaced in the pending adds, or
		/// added as pending because addRow is true, and false otherwise. A table row is changed
		/// only on its tracked entity, and the change reaches the database when the DataContext's
		/// changes are submitted.
		/// </summary>
		public bool SetRow(int index, VWMultiplierInputAttenuationRow value, bool addRow)
		{
			lock (m_Lock)
			{
				Initialize();
				return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, value, addRow });
			}
		}

		#endregion

		#region Calfile Access Helpers
		/// <summary>
		/// Converts the first entity the compiled query returns for the index. A table row takes
		/// precedence over a pending one. A pending row is returned as the stored object, so
		/// changes the caller makes to it also change the pending entry.
		/// </summary>
		private VWMultiplierInputAttenuationRow GetFileRow<T>(int index) where T : class, IVWMultiplierInputAttenuationCalTable 
		{
			VWMultiplierInputAttenuationRow retVal = new VWMultiplierInputAttenuationRow();
			lock (m_DatabaseConnection)
			{
				foreach (T result in GetCompiledQuery<T>()(m_dataBase, index))
				{
						retVal = new VWMultiplierInputAttenuationRow(result);
					break;
				}
			}
			if (!retVal.RowFound && m_pendingAdds.ContainsKey(index))
			{
				retVal = m_pendingAdds[index];
			}
			return retVal;
		}
		/// <summary>
		/// Updates the first entity with a matching index in place; otherwise it works on
		/// m_pendingAdds. For index 7 absent from the table, SetFileRow(7, r, false) returns false
		/// unless 7 is already pending, while SetFileRow(7, r, true) stores r as pending and
		/// returns true. A later call for 7 then replaces r whatever addRow is.
		/// </summary>
		private bool SetFileRow<T>(int index, VWMultiplierInputAttenuationRow valueRow, bool addRow) where T : class, IVWMultiplierInputAttenuationCalTable, new() 
		{	
			bool valueFound = false;
			lock (m_DatabaseConnection)
			{
				foreach (T result in GetCompiledQuery<T>()(m_dataBase, index))
				{
					valueRow.CopyTo(result);
					valueFound = true;
					break;
				}
			}
			if (valueFound)
			{
				SendItemChanged(index, valueRow);
				return true;
			}
			else
			{
				// An index that is already pending is replaced regardless of addRow. Removing it
				// first keeps Add from throwing on the duplicate key.
				if (m_pendingAdds.ContainsKey(index))
				{
					m_pendingAdds.Remove(index);
					m_pendingAdds.Add(index, valueRow);
					SendItemChanged(index, valueRow);
					return true;
				}
				if (addRow)
				{
					m_pendingAdds.Add(index, valueRow);
					SendItemChanged(index, valueRow);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Creates one entity per pending row, with the row's key as its Index, and queues it for
		/// insert, then empties the pending store. Nothing is submitted here, so the inserts reach
		/// the database only when the DataContext submits.
		/// </summary>
		private void AddNewIndexes<T>() where T : class, IVWMultiplierInputAttenuationCalTable, new() 
		{	
			lock (m_DatabaseConnection)
			{
				Table<T> calTable = m_dataBase.GetTable<T>();
				foreach (KeyValuePair<int, VWMultiplierInputAttenuationRow> addRow in m_pendingAdds)
				{
                    T temp = new T();
					temp.Index = addRow.Key;
					addRow.Value.CopyTo(temp);
					calTable.InsertOnSubmit(temp);
				}
				m_pendingAdds.Clear();
			}
		}

		/// <summary>
		/// Replaces the whole table with the given rows. The DELETE runs at once, and the new rows
		/// are inserted and submitted together through SafeSubmit.
		/// </summary>
		private void Copy<T>(Dictionary<int, VWMultiplierInputAttenuationRow> values) where T : class, IVWMultiplierInputAttenuationCalTable, new() 
		{
			lock (m_DatabaseConnection)
			{
				//Clear table.
				m_dataBase.ExecuteCommand("DELETE FROM " + m_InternalTableName);
				// A fresh DataContext drops any entities the old one was still tracking for the
				// rows just deleted.
				m_dataBase = new DataContext(m_DatabaseConnection);

				Table<T> calTable = m_dataBase.GetTable<T>();
				foreach (KeyValuePair<int, VWMultiplierInputAttenuationRow> copyRow in values)
				{
					T temp = new T();
					temp.Index = copyRow.Key;
					copyRow.Value.CopyTo(temp);
					calTable.InsertOnSubmit(temp);
				}
				SafeSubmit();
			}
		}
		/// <summary>
		/// Replaces this table's content with the same-named table reached through fromDb. Existing
		/// rows are deleted and submitted first, then every source row is bulk-copied inside
		/// m_CopyTransaction. SqlBulkCopy without column mappings matches columns by ordinal, so
		/// both tables need the same column order. Any failure during the copy is rethrown as a
		/// plain Exception that carries only the original message.
		/// </summary>
		private void Copy<T>(SqlConnection fromDb) where T : class, IVWMultiplierInputAttenuationCalTable 
		{	
			lock (m_DatabaseConnection)
			{
				lock (fromDb)
				{
                    Table<T> calTable = m_dataBase.GetTable<T>();
                    List<T> allObjs = (from calFile in calTable select calFile).ToList();
                    calTable.DeleteAllOnSubmit(allObjs);
					SafeSubmit();
					SqlConnection toDb = m_DatabaseConnection;
					SqlCommand selectCommand = new SqlCommand("SELECT * FROM " + m_InternalTableName, fromDb);
					SqlDataReader reader = selectCommand.ExecuteReader();
					using (SqlBulkCopy bulkCopy = new SqlBulkCopy(toDb, SqlBulkCopyOptions.Default, m_CopyTransaction))
					{
						try
						{
							bulkCopy.DestinationTableName = m_InternalTableName;
							bulkCopy.WriteToServer(reader);
						}
						catch (Exception e)
						{
							throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
						}
						finally
						{
							// The reader is closed whether or not the copy succeeds.
							reader.Close();
						}
					}
					// A new DataContext and a cleared compiled query make later reads see the
					// copied rows rather than entities cached before the copy.
					m_dataBase = new DataContext(m_DatabaseConnection);
					m_compiledGetValueQuery = null;
				}
			}
		}

		/// <summary>
		/// Raises ItemChanged once for each row in the table, in the order returned. The list is
		/// loaded under the connection lock but the events fire outside it, and pending rows are
		/// not included.
		/// </summary>
		private void NotifyAll<T>() where T : class, IVWMultiplierInputAttenuationCalTable, new() 
		{
			List<T> allEntries;
            IQueryable<T> table = m_dataBase.GetTable<T>().Select(calfile => calfile);
			lock (m_DatabaseConnection)
			{
				allEntries = table.ToList();
			}
			foreach (var entry in allEntries)
			{
				VWMultiplierInputAttenuationRow notifyRow = new VWMultiplierInputAttenuationRow(entry);
				SendItemChanged(entry.Index, notifyRow);
			}
		}

		/// <summary>
		/// Returns the table's indices first, then the pending keys appended in the dictionary's
		/// enumeration order.
		/// </summary>
		private List<int> GetIndices<T>() where T : class, IVWMultiplierInputAttenuationCalTable 
		{
			List<int> retVal;
			Table<T> calTable = m_dataBase.GetTable<T>();
			lock (m_DatabaseConnection)
			{
                retVal = (from calFile in calTable select calFile.Index).ToList();
			}
			m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));
			return retVal;
		}

		/// <summary>
		/// Returns object because the element type exists only at run time.
		/// </summary>
		private object GetInternalTable<T>() where T : class, IVWMultiplierInputAttenuationCalTable 
		{
			return m_dataBase.GetTable<T>();
		}

        /// <summary>
        /// Queues deletion of every row and raises Blanked. The deletes take effect only when
        /// changes are submitted, and pending adds are left in place.
        /// </summary>
        private void Blank<T>() where T : class, IVWMultiplierInputAttenuationCalTable, new() 
        {
            lock (m_DatabaseConnection)
            {
                Table<T> calFileTable = m_dataBase.GetTable<T>();
                var temp = (from calFile in calFileTable select calFile).ToList();
                calFileTable.DeleteAllOnSubmit(temp);
            }
            if (Blanked != null)
            {
                Blanked(this);
            }
        }
        #endregion

        #region Compiled Queries
        /// <summary>
        /// Builds db.GetTable&lt;T&gt;().Where(calFile =&gt; calFile.Index.Equals(selectIndex)) as
        /// an expression tree, because T is known only at run time, then compiles it and caches it
        /// in m_compiledGetValueQuery. The cache is not keyed by T, so it is cast back on the
        /// assumption that T is the same generated type. Copy from a SqlConnection clears it.
        /// </summary>
        private Func<DataContext, int, IQueryable<T>> GetCompiledQuery<T>() where T : class, IVWMultiplierInputAttenuationCalTable
		{
			Func<DataContext, int, IQueryable<T>> retVal;
			if (m_compiledGetValueQuery == null)
			{
				var db = Expression.Parameter(typeof(DataContext), "db");
				var selectIndex = Expression.Parameter(typeof(Int32), "selectIndex");
				var allMethods = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
				// Picks the Where overload that takes Expression<Func<T,bool>>, not the one with
				// an index parameter, by matching its exact parameter types. Single throws unless
				// exactly one method matches.
				var whereMethod = allMethods.Single((m => m.Name == "Where" && m.IsGenericMethodDefinition && m.IsStatic == true
					  && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == (typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]))
					  && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                      typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool))) }))).MakeGenericMethod(typeof(T));
				var calFile = Expression.Parameter(typeof(T), "calFile");
				// The lambda is quoted so that Where receives an expression tree LINQ to SQL can
				// translate, the same shape a C# query expression produces.
				var queryResult = Expression.Call(null,
					whereMethod,
					Expression.Call(db, typeof(DataContext).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Single(m => m.Name == "GetTable"
					 && m.IsGenericMethodDefinition && m.IsStatic == false && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 0 && m.ReturnType == (typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0])) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { })).MakeGenericMethod(typeof(T)), new Expression[] { }),
					Expression.Quote(Expression.Lambda<Func<T, bool>>(Expression.Call(Expression.Property(calFile, typeof(IVWMultiplierInputAttenuationCalTable).GetMethod("get_Index", new Type[] { })),
					typeof(int).GetMethod("Equals", new Type[] { typeof(int) }),
					new Expression[] { selectIndex }), new ParameterExpression[] { calFile })));
				// CompiledQuery.Compile lets later calls skip re-translating the query; only the
				// DataContext and the index vary per call.
				retVal = System.Data.Linq.CompiledQuery.Compile<DataContext, int, IQueryable<T>>(
						Expression.Lambda<Func<DataContext, int, IQueryable<T>>>(queryResult, new ParameterExpression[] { db, selectIndex })
					);
				m_compiledGetValueQuery = retVal;
			}
			else
			{
				retVal = (Func<DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;
			}
			return retVal;
		}
		#endregion Compiled Queries
	}	// class
}	// namespace
