using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Reflection.Emit;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;

// The following file has the source code for the dynamic generation of the Cal Tables for Calibration.

namespace Agilent.SAPhysics.AlignData.CalFiles
{
	public class SynthCalFile : BaseCalFile
	{
		#region Private Variables
		private string m_InternalTableName;
		private Dictionary<int, CalRow> m_pendingAdds;
		private Dictionary<string, Type> m_TableColumns;
		private MethodInfo m_GetRowGenericMethod;
		private MethodInfo m_SetRowGenericMethod;
		private MethodInfo m_GetIndicesGenericMethod;
		#endregion //Private Variables

		//Property Functions
		#region Public Properties
		[System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
		public SynthCalFile.CalRow this[int index]
		{
			// A missing index throws here, while GetRow returns a row with RowFound false.
			get
			{
				SynthCalFile.CalRow row = GetRow(index);
				if (row.RowFound)
					return row;
				else
					throw new IndexOutOfRangeException("Index was not found in the cal file");
			}
			set
			{
				if (SetRow(index, value, false) == false)
					throw new IndexOutOfRangeException("Index was not found in the cal file");
			}
		}
		[System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
		public List<int> Indices
		{
			get
			{
				lock (m_Lock)
				{
					if (m_DatabaseConnection != null)
					{
						Initialize();
						// Lists database indexes followed by queued, not yet added ones; null when
						// no connection is set.
						return (List<int>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
					}
					else
						return null;
				}
			}
		}
		public delegate void ItemChangedEventHandler(object sender, SynthCalFileChangedEventArgs e);

		/// <summary>
		/// Use this event to be notified when the SynthCalFile has changed
		/// </summary>
		public event ItemChangedEventHandler ItemChanged;
		#endregion //Public Properties

		//--------------------------------------------------------- 
		#region Constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		public SynthCalFile()
		{
			m_pendingAdds = new Dictionary<int, CalRow>();
			// Each key is both the column name and the property name on the generated type, and
			// has to match an ISynthCalTable property.
			m_TableColumns = new Dictionary<string, Type>(); 
			m_TableColumns.Add("LO_Harmonic", typeof(System.Nullable<int>));
			m_TableColumns.Add("VCO_Harmonic", typeof(System.Nullable<int>));
			m_TableColumns.Add("LOBand", typeof(System.Nullable<int>));
			m_TableColumns.Add("RFBand", typeof(System.Nullable<int>));
			m_TableColumns.Add("MaximumSweepRateSLN", typeof(System.Nullable<double>));
			m_TableColumns.Add("MaximumSweepRateSLW", typeof(System.Nullable<double>));
			m_TableColumns.Add("VCOBand", typeof(System.Nullable<int>));
			m_TableColumns.Add("LO_Multiplier", typeof(System.Nullable<int>));
			m_TableColumns.Add("LO_MultiplierHarmonic", typeof(System.Nullable<int>));
			m_TableColumns.Add("FirstLOMultiplier", typeof(System.Nullable<int>));
			m_TableColumns.Add("VDubbyaMultiplier", typeof(System.Nullable<int>));
		}
		#endregion //Constructors

		#region CalRow Inner Class
		/// <summary>
		/// A detached copy of one table row; RowFound tells a real or new row from the empty result
		/// of a failed lookup.
		/// </summary>
		public class CalRow
		{
			//--------------------------------------------------------- 
			#region Private Variables
			private System.Nullable<int> m_LOHarmonic;
			private System.Nullable<int> m_RFBand;
			private System.Nullable<int> m_VCOHarmonic;
			private System.Nullable<int> m_LOBand;
			private System.Nullable<double> m_MaximumSweepRateSLN;
			private System.Nullable<double> m_MaximumSweepRateSLW;
			private System.Nullable<int> m_VCOBand;
			private System.Nullable<int> m_LOMultiplier;
			private System.Nullable<int> m_LOMultiplierHarmonic;
			private System.Nullable<int> m_FirstLOMultiplier;
			private System.Nullable<int> m_VDubbyaMultiplier;
			private bool m_RowFound;
			#endregion //Private Variables

			//--------------------------------------------------------- 
			#region Public Properties
			public System.Nullable<int> LOHarmonic
			{
				get { return m_LOHarmonic; }
				set { m_LOHarmonic = value; }
			}

			public int getLOHarmonic()
			{
				if (!m_LOHarmonic.HasValue)
				{
					throw new NullValueException("LOHarmonic is null");
				}
				else
				{
					return m_LOHarmonic.Value;
				}
			}

			public System.Nullable<int> RFBand
			{
				get { return m_RFBand; }
				set { m_RFBand = value; }
			}

			public int getRFBand()
			{
				if (!m_RFBand.HasValue)
				{
					throw new NullValueException("RFBand is null");
				}
				else
				{
					return m_RFBand.Value;
				}
			}

			public System.Nullable<int> VCOHarmonic
			{
				get { return m_VCOHarmonic; }
				set { m_VCOHarmonic = value; }
			}

			public int getVCOHarmonic()
			{
				if (!m_VCOHarmonic.HasValue)
				{
					throw new NullValueException("VCOHarmonic is null");
				}
				else
				{
					return m_VCOHarmonic.Value;
				}
			}

			public System.Nullable<int> LOBand
			{
				get { return m_LOBand; }
				set { m_LOBand = value; }
			}

			public int getLOBand()
			{
				if (!m_LOBand.HasValue)
				{
					throw new NullValueException("LOBand is null");
				}
				else
				{
					return m_LOBand.Value;
				}
			}

			public System.Nullable<double> MaximumSweepRateSLN
			{
				get { return m_MaximumSweepRateSLN; }
				set { m_MaximumSweepRateSLN = value; }
			}

			public double getMaximumSweepRateSLN()
			{
				if (!m_MaximumSweepRateSLN.HasValue)
				{
					throw new NullValueException("MaximumSweepRateSLN is null");
				}
				else
				{
					return m_MaximumSweepRateSLN.Value;
				}
			}

			public System.Nullable<double> MaximumSweepRateSLW
			{
				get { return m_MaximumSweepRateSLW; }
				set { m_MaximumSweepRateSLW = value; }
			}

			public double getMaximumSweepRateSLW()
			{
				if (!m_MaximumSweepRateSLW.HasValue)
				{
					throw new NullValueException("MaximumSweepRateSLW is null");
				}
				else
				{
					return m_MaximumSweepRateSLW.Value;
				}
			}

			public System.Nullable<int> VCOBand
			{
				get { return m_VCOBand; }
				set { m_VCOBand = value; }
			}

			public int getVCOBand()
			{
				if (!m_VCOBand.HasValue)
				{
					throw new NullValueException("VCOBand is null");
				}
				else
				{
					return m_VCOBand.Value;
				}
			}

			public System.Nullable<int> LO_Multiplier
			{
				get { return m_LOMultiplier; }
				set { m_LOMultiplier = value; }
			}

			public int getLOMultiplier()
			{
				if (!m_LOMultiplier.HasValue)
				{
					throw new NullValueException("LOMultiplier is null");
				}
				else
				{
					return m_LOMultiplier.Value;
				}
			}

			public System.Nullable<int> LO_MultiplierHarmonic
			{
				get { return m_LOMultiplierHarmonic; }
				set { m_LOMultiplierHarmonic = value; }
			}

			public int getLOMultiplierHarmonic()
			{
				if (!m_LOMultiplierHarmonic.HasValue)
				{
					throw new NullValueException("LOMultiplierHarmonic is null");
				}
				else
				{
					return m_LOMultiplierHarmonic.Value;
				}
			}

			public System.Nullable<int> FirstLOMultiplier
			{
				get { return m_FirstLOMultiplier; }
				set { m_FirstLOMultiplier = value; }
			}

			public int getFirstLOMultiplier()
			{
				if (!m_FirstLOMultiplier.HasValue)
				{
					throw new NullValueException("FirstLOMultiplier is null");
				}
				else
				{
					return m_FirstLOMultiplier.Value;
				}
			}

			public System.Nullable<int> VDubbyaMultiplier
			{
				get { return m_VDubbyaMultiplier; }
				set { m_VDubbyaMultiplier = value; }
			}

			public int getVDubbyaMultiplier()
			{
				if (!m_VDubbyaMultiplier.HasValue)
				{
					throw new NullValueException("VDubbyaMultiplier is null");
				}
				else
				{
					return m_VDubbyaMultiplier.Value;
				}
			}
			/// <summary>
			/// Read-only; only the constructors that take column values set it to true.
			/// </summary>
			public bool RowFound
			{
				get { return m_RowFound; }
			}
			#endregion //Public Properties
			//--------------------------------------------------------- 
			#region Constructors
			/// <summary>
			/// This construtor instantiates the row as not found in the database table
			/// </summary>
			public CalRow()
			{
				m_RowFound = false;
			}


			/// <summary>
			/// This constructor is used to create a new Row.
			/// </summary>
			/// <param name="loHarmonicIn">The Local Oscillator Harmonic being used for this sweep</param>
			/// <param name="rfBandIn">The RF Band</param>
			public CalRow(
				System.Nullable<int> loHarmonicIn,
				System.Nullable<int> rfBandIn
				)
			{
				m_RowFound = true;
				LOHarmonic = loHarmonicIn; 
				RFBand = rfBandIn;	
			}

			/// <summary>
			/// This construtor fills in all of the row data
			/// </summary>
			public CalRow(
				System.Nullable<int> loHarmonicIn,
				System.Nullable<int> vcoHarmonicIn,
				System.Nullable<int> loBandIn,
				System.Nullable<int> rfBandIn,
				System.Nullable<double> slnIn,
				System.Nullable<double> slwIn,
				System.Nullable<int> vcoBandIn = new System.Nullable<int>(),
				System.Nullable<int> loMultiplierIn = 1,
				System.Nullable<int> loMultiplierHarmonicIn = 1,
				System.Nullable<int> firstLOMultiplierIn = 1,
				System.Nullable<int> vdubbyaMultiplierIn = 1
				)
			{
				m_RowFound = true;
				LOHarmonic = loHarmonicIn;
				VCOHarmonic = vcoHarmonicIn;
				LOBand = loBandIn;
				RFBand = rfBandIn;
				MaximumSweepRateSLN = slnIn;
				MaximumSweepRateSLW = slwIn;
				VCOBand = vcoBandIn;
				LO_Multiplier = loMultiplierIn;
				LO_MultiplierHarmonic = loMultiplierHarmonicIn;
				FirstLOMultiplier = firstLOMultiplierIn;
				VDubbyaMultiplier = vdubbyaMultiplierIn;

			}

			#endregion //Constructors
		}
		#endregion //CalRow Inner Class

		#region Public Function

		public CalRow GetRow(int index)
		{
			lock (m_Lock)
			{
				Initialize();
				// The call goes through the generic method made for the generated row type in
				// Initialize.
				return (SynthCalFile.CalRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
			}
		}

		public bool SetRow(int index, CalRow value, bool addRow)
		{
			lock (m_Lock)
			{
				Initialize();
				return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, value, addRow });
			}
		}
		#endregion // Public Functions

		#region Implementation

		protected override void ClearPendingAdds()
		{
			m_pendingAdds.Clear();
		}

		protected override bool ValidItemChangedHandler()
		{
			return ItemChanged != null;
		}
		
		/// Everything is now generic so that subclasses of CalFile can be defined.
		protected override void Initialize()
		{
			// The run-time type and the generic method handles are built once per instance; later
			// calls reuse them until m_Initialized is reset.
			if (!m_Initialized)
			{
				m_dataBase = new System.Data.Linq.DataContext(m_DatabaseConnection);
				string actualFileName = m_FileName + m_FileNameExtension;
				// Handle the case where we've got a header and a suffixed family name.
				if (m_FamilyList != null && m_CurrentFamily != null && m_FamilyList.Contains(m_CurrentFamily))
				{
					// With family "B", file "Synth" and extension ".cal", the table becomes
					// "Synth.cal_B"; without a known family it is "Synth.cal".
					actualFileName = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
				}
				m_InternalTableName = actualFileName;
				m_GenCalTableType = BuildCalTableType(actualFileName);

				// Get handles for the methods to use when generating type specific methods.
				m_GetRowGenericMethod = typeof(SynthCalFile).GetMethod("GetFileRow",
					BindingFlags.NonPublic | BindingFlags.Instance
					).MakeGenericMethod(m_GenCalTableType);
				m_SetRowGenericMethod = typeof(SynthCalFile).GetMethod("SetFileRow",
					BindingFlags.NonPublic | BindingFlags.Instance
					).MakeGenericMethod(m_GenCalTableType);
				m_GetIndicesGenericMethod = typeof(SynthCalFile).GetMethod("GetIndices",
					BindingFlags.NonPublic | BindingFlags.Instance
					).MakeGenericMethod(m_GenCalTableType);
				m_AddNewIndexesGenericMethod = typeof(SynthCalFile).GetMethod("AddNewIndexes",
					BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance
					).MakeGenericMethod(m_GenCalTableType);
				m_GetInternalTableGenericMethod = typeof(SynthCalFile).GetMethod("GetInternalTable",
					BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance
					).MakeGenericMethod(m_GenCalTableType);
				m_NotifyAllGenericMethod = typeof(SynthCalFile).GetMethod("NotifyAll",
					BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance
					).MakeGenericMethod(m_GenCalTableType);
				// Copy is looked up by its SqlConnection parameter so an overload with other
				// parameters is not picked.
				m_CopyGenericMethod = typeof(SynthCalFile).GetMethod("Copy",
					BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
					null, new Type[] { typeof(SqlConnection) }, null
					).MakeGenericMethod(m_GenCalTableType);
				m_BlankGenericMethod = typeof(SynthCalFile).GetMethod("Blank",
					BindingFlags.NonPublic | BindingFlags.Instance
					).MakeGenericMethod(m_GenCalTableType);
				m_Initialized = true;
			}
		}

		/// <summary>
		/// This function allows intercalfile access to make sql queries.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		private Func<System.Data.Linq.DataContext, int, IQueryable<T>> GetCompiledQuery<T>()
		where T : class, ISynthCalTable
		{
			// The query is compiled once and cached untyped; it is rebuilt only after Copy clears
			// it.
			if (m_compiledGetValueQuery == null)
			{
				ParameterExpression paramdb = Expression.Parameter(typeof(System.Data.Linq.DataContext), "db");
				ParameterExpression paramselectValue = Expression.Parameter(typeof(int), "selectIndex");
				// following must match Table.Where expression method line of:
				//		var q2 = db.CalTables.Where(calfile => calfile.Index == selectIndex);
				MethodInfo whereMethod = typeof(System.Linq.Queryable).GetMethods(System.Reflection.BindingFlags.Static |
					System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly).
						Single(m => 
							m.Name == "Where" && 
							m.IsGenericMethodDefinition == true && 
							m.IsStatic == true && 
							m.GetGenericArguments().Length == 1 &&
							m.GetParameters().Length == 2 &&
							m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) &&
							m.GetParameters().Select(p => p.ParameterType).SequenceEqual(
							new Type[] { 
							typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), 
							typeof(System.Linq.Expressions.Expression<>).MakeGenericType(
							typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], 
							typeof(bool)))})).
					MakeGenericMethod(typeof(T));

				// The method invocation to get the table that we want
				var genGetMethod = typeof(System.Data.Linq.DataContext).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly).
					Single(m =>
						m.Name == "GetTable" &&
						m.IsGenericMethodDefinition == true &&
						m.IsStatic == false &&
						m.GetGenericArguments().Length == 1 &&
						m.GetParameters().Length == 0 &&
						m.ReturnType == typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0]) &&
						m.GetParameters().Select(p => p.ParameterType).SequenceEqual(
							new Type[]{})).
					MakeGenericMethod(typeof(T));

				// The lambda built below is calFile => calFile.Index.Equals(selectIndex), matching
				// the Where line in the comment above.
				ParameterExpression paramCalFile = Expression.Parameter(typeof(T), "calFile");
				Expression[] wheremethodargs = new Expression[] { 
					Expression.Call(paramdb, genGetMethod, new Expression[] { }), 
					Expression.Quote(Expression.Lambda<Func<T, bool>>(
						Expression.Call(
							Expression.Property(
								paramCalFile, 
								typeof(ISynthCalTable).GetMethod("get_Index", new Type[] { })),
							typeof(int).GetMethod("Equals", new Type[] { typeof(int) }), 
							paramselectValue
						), 
						paramCalFile
					))
				};
				Expression wheremethodexpr = Expression.Call(null, whereMethod,
					wheremethodargs);
				// Compiling keeps LINQ to SQL from translating the expression again on every row
				// lookup.
				m_compiledGetValueQuery = CompiledQuery.Compile<System.Data.Linq.DataContext, int, IQueryable<T>>(Expression.Lambda<Func<System.Data.Linq.DataContext, int, IQueryable<T>>>(wheremethodexpr, new ParameterExpression[] { paramdb, paramselectValue }));
			}
			return (Func<System.Data.Linq.DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;	
		}

		/// <summary>
		/// These functions get a row from the DataBase Cal Files
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="index"></param>
		/// <returns></returns>
		private CalRow GetFileRow<T>(int index)
           where T : class, ISynthCalTable
		{
			// Starts as a not-found row so callers can test RowFound instead of catching an
			// exception when the index is absent.
			SynthCalFile.CalRow retVal = new CalRow();
			lock (m_DatabaseConnection)
			{		
				// Only the first matching row is used; Index is the primary key of the generated
				// type, so at most one row is expected.
				foreach (T calFile in GetCompiledQuery<T>()(m_dataBase, index))
				{
					retVal = new CalRow(calFile.LO_Harmonic, calFile.VCO_Harmonic, calFile.LOBand, calFile.RFBand,
						calFile.MaximumSweepRateSLN, calFile.MaximumSweepRateSLW, calFile.VCOBand, calFile.LO_Multiplier
						, calFile.LO_MultiplierHarmonic, calFile.FirstLOMultiplier, calFile.VDubbyaMultiplier);
					break;
				}
			}

			// A pending add is only returned when the database has no row for the index, so a
			// committed row always wins over a queued one. It comes back as a found copy, as
			// database rows do.
			if (!retVal.RowFound && m_pendingAdds.ContainsKey(index))
			{
				CalRow row = m_pendingAdds[index];
				retVal = new CalRow(row.LOHarmonic, row.VCOHarmonic, row.LOBand, row.RFBand, row.MaximumSweepRateSLN, row.MaximumSweepRateSLW,
					row.VCOBand, row.LO_Multiplier, row.LO_MultiplierHarmonic, row.FirstLOMultiplier, row.VDubbyaMultiplier);
			}
			return retVal;
		}

       /// <summary>
       /// Sets the row in the DB to the new values or adds the row if addRow is true.
       /// </summary>
       /// <typeparam name="T"></typeparam>
       /// <param name="index"></param>
       /// <param name="valueRow"></param>
       /// <param name="addRow"></param>
       /// <returns></returns>
		private bool SetFileRow<T>(int index, CalRow valueRow, bool addRow)
			where T : class, ISynthCalTable, new()
		{
			bool retVal = false;

			lock (m_DatabaseConnection)
			{
				
				// Changes are made on tracked entities and reach the database only when the data
				// context is submitted; nothing here submits them.
				foreach (T calFile in GetCompiledQuery<T>()(m_dataBase, index))
				{
					calFile.LO_Harmonic = valueRow.LOHarmonic;
					calFile.VCO_Harmonic = valueRow.VCOHarmonic;
					calFile.LOBand = valueRow.LOBand;
					calFile.RFBand = valueRow.RFBand;
					calFile.MaximumSweepRateSLN = valueRow.MaximumSweepRateSLN;
					calFile.MaximumSweepRateSLW = valueRow.MaximumSweepRateSLW;
					calFile.VCOBand = valueRow.VCOBand;
					calFile.LO_Multiplier = valueRow.LO_Multiplier;
					calFile.LO_MultiplierHarmonic = valueRow.LO_MultiplierHarmonic;
					calFile.FirstLOMultiplier = valueRow.FirstLOMultiplier;
					calFile.VDubbyaMultiplier = valueRow.VDubbyaMultiplier;
					retVal = true;
					break;
				}
			}
			if (retVal)
			{
				// Listeners are told only after the row lock is released, so a handler that reads
				// the file does not run while the connection is locked.
				SendItemChanged(index, valueRow);
				return true;
			}

			if (m_pendingAdds.ContainsKey(index))
			{
				m_pendingAdds.Remove(index);
				m_pendingAdds.Add(index, valueRow);
				SendItemChanged(index, valueRow);
				return true;
			}
			else if (addRow)
			{
				m_pendingAdds.Add(index, valueRow);
				SendItemChanged(index, valueRow);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// This method adds the new indexes to the database
		/// </summary>
		/// <typeparam name="T"></typeparam>
		private void AddNewIndexes<T>() 
			where T : class, ISynthCalTable, new()
		{
			lock (m_DatabaseConnection)
			{
				System.Data.Linq.Table<T> tabl = m_dataBase.GetTable<T>();
				foreach (KeyValuePair<int, CalRow> val in m_pendingAdds)
				{
					T newRow = new T();
					newRow.Index = val.Key;
					newRow.LO_Harmonic = val.Value.LOHarmonic;
					newRow.VCO_Harmonic = val.Value.VCOHarmonic;
					newRow.LOBand = val.Value.LOBand;
					newRow.RFBand = val.Value.RFBand;
					newRow.MaximumSweepRateSLN = val.Value.MaximumSweepRateSLN;
					newRow.MaximumSweepRateSLW = val.Value.MaximumSweepRateSLW;
					newRow.VCOBand = val.Value.VCOBand;
					newRow.LO_Multiplier = val.Value.LO_Multiplier;
					newRow.LO_MultiplierHarmonic = val.Value.LO_MultiplierHarmonic;
					newRow.FirstLOMultiplier = val.Value.FirstLOMultiplier;
					newRow.VDubbyaMultiplier = val.Value.VDubbyaMultiplier;
					tabl.InsertOnSubmit(newRow);
				}
				// The queue is emptied as soon as inserts are scheduled; if the later submit
				// fails, the queued rows are not kept here.
				m_pendingAdds.Clear();
			}
		}

		/// <summary>
		/// Queues the deletion of every row; Blank submits it.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		private void Blank<T>()
			where T : class, ISynthCalTable, new()
		{
			lock (m_DatabaseConnection)
			{
				System.Data.Linq.Table<T> tabl = m_dataBase.GetTable<T>();
				tabl.DeleteAllOnSubmit((from calFile in tabl select calFile).ToList());
			}
		}

		/// <summary>
		/// This method allows us to copy complete CalFiles from a given CalFile
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="fromDb"></param>
		private void Copy<T>(SqlConnection fromDb)
			where T : class, ISynthCalTable
		{
			lock (m_DatabaseConnection)
			{
				// The target connection is locked before the source; other code that locks both
				// has to use the same order to avoid deadlock.
				lock (fromDb)
				{
					System.Data.Linq.Table<T> localCalFileTable = m_dataBase.GetTable<T>();
					// Clear the local table before copying the rows over.
					var localrows = (from calFile in localCalFileTable
                                    select calFile).ToList();
					// Local rows are deleted and submitted before the bulk copy so copied rows
					// with the same Index do not collide with the primary key.
					localCalFileTable.DeleteAllOnSubmit(localrows);
					SafeSubmit();

					var tempDbCon = m_DatabaseConnection; // Save off the current database connection.

					// The table name is joined into the SQL text, so it has to be a plain
					// identifier that exists in the source database as well.
					using (SqlCommand cmd = new SqlCommand("SELECT * FROM " + m_InternalTableName, fromDb))
					using (SqlDataReader calFileInfo = cmd.ExecuteReader())
					using (SqlBulkCopy bulkCopy = new SqlBulkCopy(tempDbCon, SqlBulkCopyOptions.Default, m_CopyTransaction))
					{
						try
						{
							bulkCopy.DestinationTableName = m_InternalTableName;
							bulkCopy.WriteToServer(calFileInfo);
						}
						catch (Exception ex)
						{
							// Only the message of the inner error is kept; its type and stack
							// trace are not passed on.
							throw new Exception("Error in Copy" + Environment.NewLine + ex.Message);
						}
						finally
						{
							calFileInfo.Close();
						}
					}

					// Repoint the linq sql to the new database.
					m_dataBase = new System.Data.Linq.DataContext(m_DatabaseConnection);
					// The compiled query belongs to the old data context setup, so it is cleared
					// and rebuilt on the next lookup.
					m_compiledGetValueQuery = null;
				}
			}
		}

		/// <summary>
		/// This function notifies all listeners to the calfiles
		/// </summary>
		/// <typeparam name="T"></typeparam>
		private void NotifyAll<T>()
			where T : class, ISynthCalTable, new()
		{
			var rows = (from calfile in m_dataBase.GetTable<T>()
							select calfile);
			List<T> current;
			lock (m_DatabaseConnection)
			{
				// Only the query runs under the lock; events are raised afterwards so handlers do
				// not hold the connection.
				current = rows.ToList();
			}
			foreach (var calResults in current)
			{				
					CalRow row = new CalRow(calResults.LO_Harmonic, calResults.VCO_Harmonic, calResults.LOBand, calResults.RFBand,
						calResults.MaximumSweepRateSLN, calResults.MaximumSweepRateSLW, calResults.VCOBand, calResults.LO_Multiplier
						, calResults.LO_MultiplierHarmonic, calResults.FirstLOMultiplier, calResults.VDubbyaMultiplier);

					SendItemChanged(calResults.Index, row);
			}
		}

		/// <summary>
		/// This function just returns the list of all indices used in the CalFile
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		private List<int> GetIndices<T>()
			where T : class, ISynthCalTable
		{
			List<int> retVal;
			System.Data.Linq.Table<T> tabl = m_dataBase.GetTable<T>();
			lock (m_DatabaseConnection)
			{
				var rows = from calFile in tabl
							select calFile.Index;
				retVal = rows.ToList();
			}
			// Pending indexes are appended after the database ones; an index is never in both,
			// since SetFileRow queues only when no database row matched.
			m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));
			return retVal;
		}

		/// <summary>
		/// GetInternalTable returns the handle to the data model on the Sql server itself.
		/// We pass this back so that subclasses can use this to generate extended linq to 
		/// sql queries that are needed without needing to have built a separate algorithm
		/// themselves
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		private object GetInternalTable<T>()
			where T : class, ISynthCalTable
		{
			return m_dataBase.GetTable<T>();
		}

		#region Reflection IL Helpers

		/// <summary>
		/// This builds the right type at run time.
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		private Type BuildCalTableType(string tableName)
		{
			// Store the current table name in case we've got suffixes for multiple modes.
			m_InternalTableName = tableName;
			
			// Standard type name declarations at the assembly, module, and type levels.
			var generatedClassName = new AssemblyName("GenericCalTable");
			// Each call defines a new dynamic assembly; AssemblyBuilderAccess.Run keeps it in
			// memory only and it is not unloaded.
			var assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(generatedClassName, AssemblyBuilderAccess.Run);
			var moduleBuilder = assemblyBuilder.DefineDynamicModule(generatedClassName.Name);
			TypeBuilder typeBuilder = moduleBuilder.DefineType(tableName, TypeAttributes.Public);

			// The type must implmement the ISynthCalTable for proper Get/Set operations.
			typeBuilder.AddInterfaceImplementation(typeof(ISynthCalTable));

			// Set the name of the table in the database through the TableAttribute.
			PropertyInfo[] tbProps = typeof(TableAttribute).GetProperties();
			// Only the first public property of TableAttribute is set, so this relies on that
			// property being Name.
			var tbAttrBuilder = new CustomAttributeBuilder(typeof(TableAttribute).GetConstructor(Type.EmptyTypes), new Object[] { },
				new PropertyInfo[] { tbProps[0] },
				new Object[] { tableName });
			// We allow the resultant generated code to have its attribute setup.
			typeBuilder.SetCustomAttribute(tbAttrBuilder);
			
			// Add the proper column attributes for each basic table column.
			var columnAttrType = typeof(ColumnAttribute);

			// Add the calIndexColumn as it is built into the type.
			PropertyBuilder propIndex = BuildFieldAndProperty(typeBuilder,
					"Index", typeof(Int32));
			// Index is the primary key and NOT NULL; every other column is mapped from
			// m_TableColumns.
			var indexAttrBuilder = new CustomAttributeBuilder(columnAttrType.GetConstructor(Type.EmptyTypes), new Object[] { },
				new PropertyInfo[] { columnAttrType.GetProperty("Storage"),
					columnAttrType.GetProperty("DbType"),
					columnAttrType.GetProperty("IsPrimaryKey")},
				new Object[] { "m_Index", "Int NOT NULL", true });

			propIndex.SetCustomAttribute(indexAttrBuilder);

			foreach (var columnTable in m_TableColumns.Keys)
			{

				// Map the column type to its database type.
				var typeName = m_TableColumns[columnTable].ToString();
				StringBuilder dbTypeVal = new StringBuilder();
				// The check runs on the full type name, e.g. "System.Nullable`1[System.Int32]"
				// gives "Int" with no NOT NULL.
				if (typeName.Contains("Int"))
				{
					dbTypeVal.Append("Int");
				}
				else if (typeName.Contains("Double"))
				{
					dbTypeVal.Append("Float");
				}
				else if (typeName.Contains("Bool"))
				{
					dbTypeVal.Append("Bit");
				}
				// Every type in m_TableColumns is Nullable, so none of these columns gets NOT NULL
				// here.
				if (!typeName.Contains("Nullable"))
				{
					dbTypeVal.Append(" NOT NULL");
				}
				// We need to add the needed methods to the CalTable class to handle Get/Set operations.
				propIndex = BuildFieldAndProperty(typeBuilder,
					columnTable, m_TableColumns[columnTable]);
				// We allow many different types of CalFiles, named custom type columns.
				indexAttrBuilder = new CustomAttributeBuilder(columnAttrType.GetConstructor(Type.EmptyTypes), new Object[] { },
					new PropertyInfo[] { columnAttrType.GetProperty("Name"),
				columnAttrType.GetProperty("Storage"), columnAttrType.GetProperty("DbType")},
					new Object[] { columnTable, "m_" + columnTable, dbTypeVal.ToString() });

				propIndex.SetCustomAttribute(indexAttrBuilder);
			}
			return typeBuilder.CreateType();
		}

		private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb,
			string name, Type fieldType)
		{
			var columnTableBackingField = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);
			var columnTableProp = tb.DefineProperty(name, PropertyAttributes.None,
				fieldType, null);

			// Define the set method for the property and relabel setter as virtual.
			var columnTableSetMethodBuilder = tb.DefineMethod("set_" + name,
				MethodAttributes.Public |
				MethodAttributes.HideBySig | MethodAttributes.SpecialName |
				MethodAttributes.Virtual | MethodAttributes.NewSlot,
				typeof(void), new[] { fieldType });
			var ilGen = columnTableSetMethodBuilder.GetILGenerator();
			ilGen.Emit(OpCodes.Ldarg_0);
			ilGen.Emit(OpCodes.Ldarg_1);
			ilGen.Emit(OpCodes.Stfld, columnTableBackingField);
			ilGen.Emit(OpCodes.Ret);
			columnTableProp.SetSetMethod(columnTableSetMethodBuilder);
			// DefineMethodOverride fails if ISynthCalTable has no accessor with this name.
			tb.DefineMethodOverride(columnTableSetMethodBuilder,
				typeof(ISynthCalTable).GetMethod("set_" + name));

			// Define the get method for the property and relabel getter as virtual.
			var columnTableGetMethodBuilder = tb.DefineMethod("get_" + name,
				MethodAttributes.Public |
				MethodAttributes.HideBySig | MethodAttributes.SpecialName |
				MethodAttributes.Virtual | MethodAttributes.NewSlot,
				fieldType, new Type[] { });
			ilGen = columnTableGetMethodBuilder.GetILGenerator();
			ilGen.Emit(OpCodes.Ldarg_0);
			ilGen.Emit(OpCodes.Ldfld, columnTableBackingField);
			ilGen.Emit(OpCodes.Ret);
			columnTableProp.SetGetMethod(columnTableGetMethodBuilder);
			tb.DefineMethodOverride(columnTableGetMethodBuilder,
				typeof(ISynthCalTable).GetMethod("get_" + name));

			return columnTableProp;
		}
		#endregion

		/// <summary>
		/// Sends event notification to listeners of our data for us.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="value"></param>
		private void SendItemChanged(int index, CalRow value)
		{
			// Null check keeps the event from being raised with no subscribers.
			if (ItemChanged != null)
			{
				ItemChanged(this, new SynthCalFileChangedEventArgs(index, value));
			}
		}
		#endregion //Implementation
	}

}
