using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
	[SuppressMessage( "Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "This is generated code" )]
	public class LONullingParametersCalFile : BaseCalFile
	{
		private Dictionary<int, ParameterSet> m_pendingAdds;
		private Func<DataContext, IFPath, IQueryable<ExtendedRow>> m_ExtendedRowQuery;
		private Func<DataContext, int, IQueryable<LegacyRow>> m_LegacyRowQuery;

	    public enum IFPath
		// ReSharper disable once UnusedMember.Global
		{
			/// <summary>
			/// These values are stored as the primary key of the extended table and used as int
			/// indices, so renumbering them breaks stored data.
			/// </summary>
			None = 0,
			Narrowband = 1,
			Aif40 = 2,
			Aif140 = 3,
			Aif255 = 4
		}

		public LONullingParametersCalFile()
		{
			m_pendingAdds = new Dictionary<int, ParameterSet>();
  
     		m_GenCalTableType = typeof( ExtendedRow );
        }

		// Allows access as a collection using the indexes supplied in inifile
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		public ParameterSet this[int index]
		{
			get
			{
				var row = GetRow( index );
				if( !row.RowFound )
				{
					throw new IndexOutOfRangeException( "Index was not found in the cal file" );
				}

				return row;
			}
			set
			{
				if( !SetRow( index, value, addRow: false ) )
				{
					throw new IndexOutOfRangeException( "Index was not found in the cal file" );
				}
			}
		}

		// Allow IF path lookup
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		public ParameterSet this[IFPath ifPath]
        {
            get
            {
                ParameterSet row = GetRow( ifPath );
                if( !row.RowFound )
                {
                    throw new IndexOutOfRangeException( "Index was not found in the cal file" );
                }

                return row;
            }

            set
            {
                ExtendedRow potentiallyMatchingRow;
                CompileQueries();
                var query = m_ExtendedRowQuery.Invoke( m_dataBase, ifPath );
                try
                {
                    // Single makes the IF path lookup fail when zero or several rows match; the
                    // catch then runs the query again only to choose the message.
                    potentiallyMatchingRow = query.Single();
                }
                catch( InvalidOperationException e )
                {
                    const string errorMsgFragment = " in the cal file";

                    string errorMsg = m_ExtendedRowQuery.Invoke( m_dataBase, ifPath ).Any()
                        ? "Lookup was not unique"
                        : "Lookup was not found";

                    throw new IndexOutOfRangeException( errorMsg + errorMsgFragment, e );
                }


                // The IF path is mapped to its int value so the shared SetRow path, with its
                // pending-add handling and notification, does the write.
                if( !SetRow( (int)potentiallyMatchingRow.IFPath, value, addRow: false ) )
                {
                    throw new IndexOutOfRangeException( "Lookup was not found in the cal file" );
                }
            }
        }

        // Get the list of indices in a thread safe manner
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
		public List<int> Indices
		{
			get
			{
				lock( m_Lock )
				{
					// Null is returned when no connection is set, so callers must check before
					// enumerating.
					if( m_DatabaseConnection != null )
					{
						Initialize();
						return GetIndices();
					}
				}

				return null;
			}
		}

		public delegate void ItemChangedEventHandler( object sender, LONullingParametersCalFileChangedEventArgs e );

		// Event raised whenever a value is changed
		public event ItemChangedEventHandler ItemChanged;

		protected override void ClearPendingAdds()
		{
			m_pendingAdds.Clear();
		}

		protected override bool ValidItemChangedHandler()
		{
			return ( ItemChanged != null );
		}

		public override void Update()
		{
			// Force inflated items to persist since the editor may have closed
			Initialize();
			ParameterSet.UpdateAll( m_dataBase );
			base.Update();

			// Update replaces the DataContext after submitting, which drops its identity cache;
			// the queries are reset for the same reason.
			m_dataBase.Dispose();
			m_dataBase = new DataContext( m_DatabaseConnection );

			// Reset queries
			ResetQueries();
		}

		// Force refresh of inflated items
		public override void Refresh()
		{
			base.Refresh();
			// Existing ParameterSet copies are reloaded after the base refresh so they show the
			// current database values.
			ParameterSet.RefreshAll( m_dataBase );
		}

		protected override void Initialize()
		{
			if( !m_Initialized )
			{
				// Create the database wrapper
				m_dataBase = new DataContext( m_DatabaseConnection );

				// Initalize these for speed - they are used to invoke private methods
				var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				var thisType = typeof( LONullingParametersCalFile );
				m_AddNewIndexesGenericMethod = thisType.GetMethod( "AddNewIndexes", bindingFlags );
				m_GetInternalTableGenericMethod = thisType.GetMethod( "GetInternalTable", bindingFlags );
				m_NotifyAllGenericMethod = thisType.GetMethod( "NotifyAll", bindingFlags );
				m_CopyGenericMethod = thisType.GetMethod( "Copy", bindingFlags, null, new[] { typeof( SqlConnection ) }, null );
				m_BlankGenericMethod = thisType.GetMethod( "Blank", BindingFlags.Instance | BindingFlags.NonPublic ).MakeGenericMethod( m_GenCalTableType );

				m_Initialized = true;
			}
		}

		// Returns the compiled query (initializing if necessary)
		private Func<DataContext, int, IQueryable<ExtendedRow>> GetCompiledQuery()
		{
			CompileQueries();
			return (Func<DataContext, int, IQueryable<ExtendedRow>>)m_compiledGetValueQuery;
		}
		
		// Initializes and compiles queries
		private void CompileQueries()
		{
			// Make sure tables are initialized first
			Initialize();
			if( m_ExtendedRowQuery == null )
			{
				m_ExtendedRowQuery =
					CompiledQuery.Compile(
						( DataContext db, IFPath path ) => ( from row in db.GetTable<ExtendedRow>() where row.IFPath.Equals( path ) select row )
					);
            }
			if( m_compiledGetValueQuery == null )
			{
				// The int index is taken as the IF path value, so index 3 looks up Aif140 and an
				// index outside the enum simply finds no row.
				m_compiledGetValueQuery = new Func<DataContext, int, IQueryable<ExtendedRow>>( ( db, index ) => m_ExtendedRowQuery( db, (IFPath)index ) );
			}
			if( m_LegacyRowQuery == null )
			{
				m_LegacyRowQuery =
					CompiledQuery.Compile(
						( DataContext db, int index ) => ( from row in db.GetTable<LegacyRow>() where row.Index.Equals( index ) select row )
					);
            }
		}

		private void ResetQueries()
		{
			m_compiledGetValueQuery = null;
			m_ExtendedRowQuery = null;
			m_LegacyRowQuery = null;
		}
  
        // Gets the row for the given values
		public ParameterSet GetRow( int index )
		{
			CompileQueries();

			var extendedQueryByIndex = (Func<DataContext, int, IQueryable<ExtendedRow>>)m_compiledGetValueQuery;
			return GetRow( () => ( extendedQueryByIndex( m_dataBase, index ).FirstOrDefault() ) );
		}

		public ParameterSet GetRow( IFPath ifPath )
		{
			CompileQueries();

			var extendedQueryByLookup = m_ExtendedRowQuery;
			return GetRow( () => ( extendedQueryByLookup( m_dataBase, ifPath ).FirstOrDefault() ) );
		}

	    private ParameterSet GetRow( Func<ExtendedRow> getRow )
	    {
	        CompileQueries();

	        // Reads lock on the shared connection object, the same lock used by writes and Copy,
	        // so a query never runs while the tables are being replaced.
	        lock( m_DatabaseConnection )
	        {
	            var row = getRow();

	            return row == null
	                ? ParameterSet.Empty
	                : new ParameterSet( row, m_dataBase );
	        }
	    }

	    // Sets the given row within the cal file
		// If addRow is true add the row if no matching index found
		// returns true if succesful
		public bool SetRow( int index, ParameterSet valueRow, bool addRow )
		{
			bool found = false;

			var query = GetCompiledQuery();
			lock( m_DatabaseConnection )
			{
				// A compiled query's result can be enumerated only once.
				var row = query( m_dataBase, index ).FirstOrDefault();
				if( row != null )
				{
					valueRow.UpdateRow( row, m_dataBase );
					found = true;
				}
			}

			if( found )
			{
				SendItemChanged( index, valueRow );
				return true;
			}

			// An index already pending is replaced with the new value, so the last set before
			// Update wins and only one row is inserted per index.
			if( m_pendingAdds.ContainsKey( index ) )
			{
				m_pendingAdds.Remove( index );
				m_pendingAdds.Add( index, valueRow );
				SendItemChanged( index, valueRow );
				return true;
			}

			// With addRow false a missing index is reported as failure, which the indexers turn
			// into IndexOutOfRangeException.
			if( addRow )
			{
				m_pendingAdds.Add( index, valueRow );
				SendItemChanged( index, valueRow );
				return true;
			}

			return false;
		}

		private void AddNewIndexes()
		{
			lock( m_DatabaseConnection )
			{
				var table = m_dataBase.GetTable<ExtendedRow>();
				foreach( var pendingAdd in m_pendingAdds )
				{
					var row = new ExtendedRow { IFPath = (IFPath)pendingAdd.Key };
					pendingAdd.Value.UpdateRow( row, m_dataBase );
					table.InsertOnSubmit( row );
				}

				m_pendingAdds.Clear();
			}
		}
		
		private void Copy( SqlConnection fromDb )
		{
			lock( m_DatabaseConnection )
			{
				lock( fromDb )
				{
					// The four tables are cleared and the deletes submitted before the bulk copy,
					// so inserted rows with the same keys do not collide with old ones. The bulk
					// copy bypasses the DataContext, which is then replaced so it holds no stale
					// cached rows.
					this.ClearTable<ExtendedRow>();
					this.ClearTable<LegacyRow>();
					this.ClearTable<AlignFrequenciesRow>();
					this.ClearTable<AlignEAttensRow>();


					SafeSubmit();

					this.CopyTable<ExtendedRow>( fromDb );
					this.CopyTable<LegacyRow>( fromDb );
					this.CopyTable<AlignFrequenciesRow>( fromDb );
					this.CopyTable<AlignEAttensRow>( fromDb );

					// The compiled queries are bound to the disposed context's model, so they are
					// cleared and rebuilt on next use.
					m_dataBase.Dispose();
					m_dataBase = new DataContext( m_DatabaseConnection );

					// Reset queries
					ResetQueries();
				}
			}
		}
		
		// Empties the tables as Copy does; Blank submits the deletes. T is the extended row type.
		private void Blank<T>() where T : class
		{
			lock( m_DatabaseConnection )
			{
				this.ClearTable<T>();
				this.ClearTable<LegacyRow>();
				this.ClearTable<AlignFrequenciesRow>();
				this.ClearTable<AlignEAttensRow>();
			}
		}

		private void ClearTable<T>() where T : class
		{
			var table = m_dataBase.GetTable<T>();
			table.DeleteAllOnSubmit( table );
		}

		private void CopyTable<T>( SqlConnection fromDb ) where T : class
		{
			var tableAttribute = typeof( T ).GetCustomAttributes( typeof( System.Data.Linq.Mapping.TableAttribute ), false ).FirstOrDefault() as System.Data.Linq.Mapping.TableAttribute;
			if( tableAttribute == null )
			{
				throw new ArgumentException( string.Format( "{0} does not have a TableAttribute", typeof( T ) ) );
			}

			// Falls back to the class name when the attribute gives no table name; the same name
			// is used for the source select and the bulk copy destination.
			var tableName = tableAttribute.Name ?? typeof( T ).Name;

			using var command = new SqlCommand( "SELECT * FROM " + tableName, fromDb );
			using var dataReader = command.ExecuteReader();

			using( var copier = new SqlBulkCopy( m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction ) )
			{
				try
				{
					copier.DestinationTableName = tableName;
					copier.WriteToServer( dataReader );
				}
				catch( Exception e )
				{
					throw new Exception( "Error in Copy" + Environment.NewLine + e.Message, e );
				}
				finally
				{
					// The reader is closed even when the bulk copy fails, since the source
					// connection cannot run another command while it is open.
					dataReader.Close();
				}
			}
		}

		private void NotifyAll()
		{
			var table = m_dataBase.GetTable<ExtendedRow>();

			// Update all query procedures
			CompileQueries();

			List<ExtendedRow> allRows;
			lock( m_DatabaseConnection )
			{
				allRows = table.ToList();
			}

			// One notification is sent per stored IF path; pending adds are not included.
			foreach( var row in allRows )
			{
				var newRow = new ParameterSet( row, m_dataBase );

				// Notify subscribers
				SendItemChanged( (int)row.IFPath, newRow );
			}
		}

		/// <summary>
		/// Returns a list containing all the indices in non-legacy format.
		/// May be used anywhere in a CalFile to enumerate
		/// the indices.
		/// </summary>
		/// <returns>List of indices</returns>
		public List<int> GetIndices()
        {
			var table = m_dataBase.GetTable<ExtendedRow>();
            List<int> indices;
            lock( m_DatabaseConnection )
            {
                indices = ( from row in table select (int) row.IFPath ).ToList();
			}

            // Pending adds are appended after the stored paths; SetRow only queues an index it did
            // not find, so the two parts do not overlap.
            indices.AddRange( m_pendingAdds.Keys );

            return indices;
		}

		// Returns a internal table
		private object GetInternalTable()
		{
			var table = m_dataBase.GetTable<ExtendedRow>();
			return from row in table select new ParameterSet( row, m_dataBase );
		}

		// Sends the ItemChanged notification
		private void SendItemChanged( int index, ParameterSet value )
		{
			if( ItemChanged != null )
			{
				ItemChanged( this, new LONullingParametersCalFileChangedEventArgs {
					ChangedRow = value
				} );
			}
		}

		// Helper methods for legacy processing
		private double LegacyQuery( int index )
		{
			CompileQueries();

			// A missing legacy index reads as 0.0, and LegacyUpdate silently does nothing for it.
			var row = m_LegacyRowQuery( m_dataBase, index ).FirstOrDefault();
			if( row != null )
			{
				return row.Value;
			}

			return 0.0;
		}

		private void LegacyUpdate( int index, double value )
		{
			CompileQueries();

			var row = m_LegacyRowQuery( m_dataBase, index ).FirstOrDefault();
			if( row != null )
			{
				row.Value = value;
			}
		}

		#region Linq definitions

		// Used to implement legacy calfile API DAC Range
		[Table( Name = "LONullingAlignmentParameters" )]
		public class LegacyRow
		{
			private int m_Index;
			private double m_Value;

			[Column( Storage = "m_Index", IsPrimaryKey = true )]
			public int Index
			{
				get
				{
					return m_Index;
				}
				set
				{
					m_Index = value;
				}
			}

			[Column( Storage = "m_Value" )]
			public double Value
			{
				get
				{
					return m_Value;
				}
				set
				{
					m_Value = value;
				}
			}

		}

		[Table( Name = "LONullingAlignmentExtendedParameters" )]
		public class ExtendedRow
		{
            private IFPath m_IFPath;

			private double m_AcquisitionTime;

			private int m_IFBW;

			private double m_IFAttenuation;

			private double m_NullOffset;

			private EntitySet<AlignFrequenciesRow> m_AlignFrequencies = new EntitySet<AlignFrequenciesRow>();

            private EntitySet<AlignEAttensRow> m_AlignEAttens = new EntitySet<AlignEAttensRow>();

			[Column( Storage = "m_IFPath", IsPrimaryKey = true )]
            public IFPath IFPath
			{
				get
				{
                    return this.m_IFPath;
				}
				set
				{
                    this.m_IFPath = value;
				}
			}

			[Column( Storage = "m_AcquisitionTime" )]
			public double AcquisitionTime
			{
				get
				{
					return this.m_AcquisitionTime;
				}
				set
				{
					this.m_AcquisitionTime = value;
				}
			}

			[Column( Storage = "m_IFBW" )]
			public int IFBW
			{
				get
				{
					return this.m_IFBW;
				}
				set
				{
					this.m_IFBW = value;
				}
			}

			[Column( Storage = "m_IFAttenuation" )]
			public double IFAttenuation
			{
				get
				{
					return this.m_IFAttenuation;
				}
				set
				{
					this.m_IFAttenuation = value;
				}
			}

			[Column( Storage = "m_NullOffset" )]
			public double NullOffset
			{
				get
				{
					return this.m_NullOffset;
				}
				set
				{
					this.m_NullOffset = value;
				}
			}

			/// <summary>
			/// Deleting an extended row cascades to its frequency and attenuation rows, which are
			/// joined on IFPath.
			/// </summary>
			[Association( Storage = "m_AlignFrequencies", OtherKey = "IFPath", ThisKey = "IFPath", DeleteRule = "CASCADE" )]
			public EntitySet<AlignFrequenciesRow> AlignFrequencies
			{
				get
				{
					return this.m_AlignFrequencies;
				}
				set
				{
					this.m_AlignFrequencies.Assign( value );
				}
			}

			[Association( Storage = "m_AlignEAttens", OtherKey = "IFPath", ThisKey = "IFPath", DeleteRule = "CASCADE" )]
			public EntitySet<AlignEAttensRow> AlignEAttens
			{
				get
				{
					return this.m_AlignEAttens;
				}
				set
				{
					this.m_AlignEAttens.Assign( value );
				}
			}
		}

		[Table( Name = "LONullingAlignmentFrequencies" )]
		public class AlignFrequenciesRow
		{
            private int m_Index;

            private IFPath m_IFPath;

			private double m_Frequency;

			private EntityRef<ExtendedRow> m_Row;

			[Column( Storage = "m_Index", IsPrimaryKey = true )]
			public int Index
			{
				get
				{
					return this.m_Index;
				}
				set
				{
					this.m_Index = value;
				}
			}

			[Column( Storage = "m_IFPath" )]
            public IFPath IFPath
			{
				get
				{
                    return this.m_IFPath;
				}
				set
				{
                    this.m_IFPath = value;
				}
			}

			[Column( Storage = "m_Frequency" )]
			public double Frequency
			{
				get
				{
					return this.m_Frequency;
				}
				set
				{
					this.m_Frequency = value;
				}
			}

			[Association( Storage = "m_Row", OtherKey = "IFPath", ThisKey = "IFPath" )]
			public ExtendedRow Row
			{
				get
				{
					return this.m_Row.Entity;
				}
				set
				{
					this.m_Row.Entity = value;
				}
			}
		}

		[Table( Name = "LONullingAlignmentEAttens" )]
		public class AlignEAttensRow
		{
            private int m_Index;

            private IFPath m_IFPath;

			private int m_EAtten;

			private EntityRef<ExtendedRow> m_Row;

			[Column( Storage = "m_Index", IsPrimaryKey = true )]
			public int Index
			{
				get
				{
					return this.m_Index;
				}
				set
				{
					this.m_Index = value;
				}
			}

			[Column( Storage = "m_IFPath" )]
            public IFPath IFPath
			{
				get
				{
                    return this.m_IFPath;
				}
				set
				{
                    this.m_IFPath = value;
				}
			}

			[Column( Storage = "m_EAtten" )]
			public int EAtten
			{
				get
				{
					return this.m_EAtten;
				}
				set
				{
					this.m_EAtten = value;
				}
			}

			[Association( Storage = "m_Row", OtherKey = "IFPath", ThisKey = "IFPath" )]
			public ExtendedRow Row
			{
				get
				{
					return this.m_Row.Entity;
				}
				set
				{
					this.m_Row.Entity = value;
				}
			}
		}
		#endregion

		#region Object model

		[SuppressMessageAttribute( "Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "This class is internally generated and is used only for communication with ItemChanged event." )]
		public class LONullingParametersCalFileChangedEventArgs
		{
			public ParameterSet ChangedRow { get; set; }

            public LONullingParametersCalFileChangedEventArgs()
			{}
        }

		// This is a wrapper for one logical index with our real rows underneath.
		[SuppressMessageAttribute( "Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "This class is internally generated and is only used in conjunction with ItemChanged" )]
		public class ParameterSet
		{
            private ExtendedRow m_Row;

			// The database the set was read from or written to, and the DacRange it last read or
			// wrote there (none for a set not read yet or handed to SetRow, which writes its own).
			private string m_Database;
			private int? m_StoredDacRange;

			private static HashSet<WeakReference> m_Registry = new HashSet<WeakReference>();

			public static ParameterSet Empty
			{
				get
				{
					return new ParameterSet();
				}
			}

			internal static void UpdateAll( DataContext db )
			{
				DoToAll( db, target => target.UpdateRow( db ) );
			}

			internal static void RefreshAll( DataContext db )
			{
				DoToAll( db, target => target.RefreshRow( db ) );
			}
			// Since the owner of an instance may be gone before the next call to Update or Set index,
			// all live instances are kept in a registry of weak references and the static methods
			// update or refresh every instance still alive that belongs to the database of db.
			private static void DoToAll( DataContext db, Action<ParameterSet> action )
			{
				// Get rid of any no length weak references
				m_Registry.RemoveWhere( x => !x.IsAlive );
				string database = DatabaseOf( db );

				// Update the rest
                foreach( WeakReference weakRef in  m_Registry )
				{
					ParameterSet target;
					try
					{
						target = (ParameterSet)weakRef.Target;
					}
					catch( InvalidOperationException )
					{
						// Object finalized from other thread,we are out of here!
						continue;
					}

					// Target can still be null if the object was collected after the prune, an
					// Empty set has no row to update or refresh, and a set of another database is
					// not this one's to write or reload.
					if( target == null || !target.RowFound || target.m_Database != database )
					{
						continue;
					}

					target.BindRow( db );
					action( target );
				}
			}

			private static string DatabaseOf( DataContext db )
			{
				return db.Connection.DataSource + "/" + db.Connection.Database;
			}

			private ParameterSet()
			{
				// Add weak reference to the registry so we know about this object
				m_Registry.Add( new WeakReference( this ) );
            }

			public ParameterSet( ExtendedRow row, DataContext db ) : this()
			{
				// Construt new
				m_Row = row;
				RefreshRow( db );
            }

			[Browsable( false )]
            public bool RowFound
			{
				get
				{
					return this.m_Row != null;
				}
			}

            public IFPath IFPath
			{
				get
				{
                    return this.m_Row.IFPath;
				}
			}
            public int DacRange { get; set; }
            public int AlignIFBW { get; set; }
            public double AcquisitionTime { get; set; }
            public double IFAttenuation { get; set; }
            public double NullOffset { get; set; }
            public List<double> AlignFrequencies { get; set; }
            public List<int> AlignEAttens { get; set; }

			// The row is taken from db when it is stored there, since the set may have been read
			// through a context that Update or Copy has since replaced.
			private void BindRow( DataContext db )
			{
				this.m_Row = db.GetTable<ExtendedRow>().FirstOrDefault( row => row.IFPath == this.m_Row.IFPath ) ?? this.m_Row;
			}

			public void RefreshRow( DataContext db )
			{
                // DacRange is shared by every IF path: all sets read it from the one legacy row
                // with Index 2. FirstOrDefault gives 0 when that row is missing, and the cast
                // truncates a stored 3.7 to 3.
                this.DacRange = ( from row in db.GetTable<LegacyRow>()
                                  where row.Index.Equals( 2 )
								  select (int)row.Value ).FirstOrDefault();
                this.m_StoredDacRange = this.DacRange;
                this.m_Database = DatabaseOf( db );
                this.AlignIFBW = this.m_Row.IFBW;
                this.AcquisitionTime = this.m_Row.AcquisitionTime;
                this.IFAttenuation = this.m_Row.IFAttenuation;
                this.NullOffset = this.m_Row.NullOffset;
                this.AlignFrequencies = ( from row in db.GetTable<AlignFrequenciesRow>()
                                          where row.IFPath == this.m_Row.IFPath
								          select row.Frequency ).ToList();
                this.AlignEAttens = ( from row in db.GetTable<AlignEAttensRow>()
                                      where row.IFPath == this.m_Row.IFPath
								      select row.EAtten ).ToList();
			}

			public void UpdateRow( ExtendedRow row, DataContext db )
			{
				// DC range now in this class
				m_Row = row;
				m_Database = DatabaseOf( db );
				m_StoredDacRange = null;
				UpdateRow( db );
			}

			public void UpdateRow( DataContext db )
			{
				// An Empty set has no row and is skipped, so UpdateAll tolerates sets returned for
				// missing IF paths.
				if( !this.RowFound )
				{
					return;
				}

				var legacyLONullingAlignParamsTable = db.GetTable<LegacyRow>();
				// Single throws when the legacy table has no row with Index 2 or has more than
				// one, so a set with a row cannot be written back without exactly one such entry.
				var legacyLONullingAlignParamsEntry = ( from row in legacyLONullingAlignParamsTable
					                                    where row.Index.Equals( 2 )
													    select row ).Single();
				// Value is compared after truncation to int, so a stored 3.7 with DacRange 3 is
				// left as it is rather than rewritten to 3. Only a DacRange changed in this set is
				// written, so an unchanged set later in UpdateAll does not undo another set's change.
				if( (int)legacyLONullingAlignParamsEntry.Value != this.DacRange && this.DacRange != this.m_StoredDacRange )
				{
					// Writing DacRange through any one set changes it for every IF path.
					legacyLONullingAlignParamsEntry.Value = this.DacRange;
				}
				this.m_StoredDacRange = this.DacRange;

				// IFPath now the index in this class
				this.m_Row.IFBW = this.AlignIFBW;
				this.m_Row.AcquisitionTime = this.AcquisitionTime;
				this.m_Row.IFAttenuation = this.IFAttenuation;
				this.m_Row.NullOffset = this.NullOffset;
				int eAttenIndex = NextIndex<AlignEAttensRow>( db, x => x.Index );
				int frequencyIndex = NextIndex<AlignFrequenciesRow>( db, x => x.Index );
				UpdateCollection( db, this.m_Row.AlignEAttens, this.AlignEAttens, x => x.EAtten, value =>
					new AlignEAttensRow {
						Index = eAttenIndex++,
						EAtten = value,
						IFPath = this.m_Row.IFPath
					} );
				UpdateCollection( db, this.m_Row.AlignFrequencies, this.AlignFrequencies, x => x.Frequency, value =>
					new AlignFrequenciesRow {
						Index = frequencyIndex++,
						Frequency = value,
						IFPath = this.m_Row.IFPath
					} );
            }

			// The next free Index of a table, past its stored rows and the rows queued for insert.
			private static int NextIndex<TRow>( DataContext db, Expression<Func<TRow, int?>> index ) where TRow : class
			{
				int stored = db.GetTable<TRow>().Max( index ) ?? 0;
				int queued = db.GetChangeSet().Inserts.OfType<TRow>().Max( index.Compile() ) ?? 0;
				return Math.Max( stored, queued ) + 1;
			}

			private static void UpdateCollection<TRow, TData>( DataContext db, EntitySet<TRow> collection, IEnumerable<TData> update, Func<TRow, TData> get, Func<TData, TRow> constructor ) where TRow : class
			{
				var newCollection = update.ToList();
				// Rows are matched by value alone, not by Index, so reordering the list changes
				// nothing in the table. Given stored [10, 20] and new [20, 30], one row for 30 is
				// added and the row for 10 is deleted.
				var rowsToAdd = newCollection.Except( collection.Select( get ) ).Select( constructor ).ToList();
				// A value present in both the stored rows and the new list is left untouched, so
				// only the difference is written. Duplicates in the new list pass through Except
				// only once, so a list of [1, 1, 2] against stored [2] adds a single row for 1.
				var rowsToDelete = collection.Where( x => !newCollection.Contains( get( x ) ) ).ToList();

				if( rowsToAdd.Any() )
				{
					db.GetTable<TRow>().InsertAllOnSubmit( rowsToAdd );
					// Kept in the collection too, so updating the same set again before the
					// submit (SetRow, then Update) does not queue the rows a second time.
					collection.AddRange( rowsToAdd );
				}

				if( rowsToDelete.Any() )
				{
					db.GetTable<TRow>().DeleteAllOnSubmit( rowsToDelete );
				}
			}
		}
		#endregion
	}
}
