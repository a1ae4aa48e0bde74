/*
 * Gives typed, locked access to a checksum calibration table whose LINQ to SQL row type is built
 * at runtime. Initialize works out the table name from the file name, extension and an optional
 * family, emits a matching row class, and binds the private generic methods to that class through
 * reflection. Every public accessor takes m_Lock, calls Initialize, then invokes one of those
 * bound methods. Rows written for indices not yet in the database wait in m_pendingAdds until
 * AddNewIndexes queues them as inserts. Each successful write and each NotifyAll pass raises
 * ItemChanged with a CalRow copy.
 */
using System;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    //CheckSumCalFile class contains the definition of the calibration data in the CheckSumCalFile.
    //This data may be accessed via the [] operator (indexer).
    //Additionally, GetRow and SetRow member functions
    //and entire table access via GetTable are supported.

    public class CheckSumCalFile : BaseCalFile
    {
        /// <summary>
        /// Resolved table name, set in both Initialize and BuildCalTableType; Copy also uses it as
        /// the source and destination table for its raw SQL and bulk copy.
        /// </summary>
        private string m_InternalTableName;
        /// <summary>
        /// Rows keyed by CalIndex that SetRow accepted with addRow true, or that replaced an
        /// earlier pending row, but that are not in the database; GetRow falls back to them.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, CheckSumCalFile.CalRow> m_pendingAdds;
        /// <summary>
        /// Data columns emitted on the runtime row type in addition to the CalIndex key; the CLR
        /// type picks the SQL DbType in BuildCalTableType.
        /// </summary>
        private Dictionary<string, System.Type> m_TableColumns;
        /// <summary>
        /// Closed over the runtime row type by Initialize; invoking them is the only way the public
        /// members reach the generic private methods.
        /// </summary>
        private MethodInfo m_GetRowGenericMethod;
        private MethodInfo m_SetRowGenericMethod;
        private MethodInfo m_GetIndicesGenericMethod;
        private MethodInfo m_GetEntireTableGenericMethod;

		/// <summary>
		/// Both columns are strings, so BuildCalTableType maps each one to varchar(500) with no NOT
		/// NULL.
		/// </summary>
		public CheckSumCalFile() : base()
        {
            m_pendingAdds = new System.Collections.Generic.Dictionary<int, CheckSumCalFile.CalRow>();
            m_TableColumns = new Dictionary<string, System.Type>();
			m_TableColumns.Add("SerialNumber", typeof(String));     
			m_TableColumns.Add("CheckSum", typeof(String));     
		}


		//Public CalRow class.  Provides the basic access to the columns in the dataBase.
		
        public class CalRow
        {
            /// <summary>
            /// True only when the two-argument constructor built the row, which GetFileRow uses for
            /// a database hit or a pending add; a default CalRow means "not found".
            /// </summary>
            public Boolean RowFound { get { return m_RowFound; } }
            
            public String SerialNumber;        
            public String CheckSum;        
            private Boolean m_RowFound;
            public CalRow()
            {
                m_RowFound = false;
            }
            public CalRow(String serial, String checksum)
            {
                m_RowFound = true;

                SerialNumber = serial;        
                CheckSum = checksum;        
            }
        }

		/// <summary>
		/// The getter turns a not-found result into an exception, where GetRow returns a row whose
		/// RowFound is false.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public CalRow this[Int32 index]
		{
			get
			{
				CalRow retVal = GetRow(index);

				if (!retVal.RowFound)
				{
					throw new System.IndexOutOfRangeException("Index was not found in the cal file");
				}

				return retVal;
			}
			set
			{
				// addRow is false, so assignment can only update a row already in the database or
				// already pending; a brand-new index throws instead of being added.
				Boolean retVal = SetRow(index, value, false);

				if (!retVal)
				{
					throw new IndexOutOfRangeException("Index was not found in the cal file");
				}
			}
		}

		[System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public List<Int32> Indices
		{
			get
			{
				lock (m_Lock)
				{
					// With no connection Initialize is skipped and the property returns null
					// rather than an empty list.
					if (m_DatabaseConnection != null)
					{
						Initialize();
						// Only database rows are listed; indices still waiting in m_pendingAdds
						// are not included.
						return (List<Int32>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
				  
					}
				}
				return null;
			}
		}
        public CalRow GetRow(Int32 index)
		{
			// m_Lock serializes the public entry points, while the generic methods lock
			// m_DatabaseConnection around their queries.
			lock (m_Lock)
			{

				Initialize();
				return (CalRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
				 
			}
		}
        public System.Collections.Generic.Dictionary<Int32, CalRow> GetTable()
		{
			lock (m_Lock)
			{

				Initialize();
				return (System.Collections.Generic.Dictionary<Int32, CalRow>)m_GetEntireTableGenericMethod.Invoke(this, new object[] { });
				 
			}
		}
        public Boolean SetRow(Int32 index, CalRow value, Boolean addRow)
		{
			lock (m_Lock)
			{

				Initialize();
				// Returns false only when the index is in neither the database nor m_pendingAdds
				// and addRow is false.
				return (Boolean)m_SetRowGenericMethod.Invoke(this, new Object[] { index, value, addRow });

			}
		}
		protected override void ClearPendingAdds()
		{
			m_pendingAdds.Clear();
		}

		protected override Boolean ValidItemChangedHandler()
		{
			return (ItemChanged != null);
		}
		/// <summary>
		/// Runs once per instance, guarded by m_Initialized. Example: file name "Cal", extension
		/// "_x", and current family "F1" present in m_FamilyList give table "Cal_x_F1". If the
		/// family list or current family is null, or the family is not in the list, the name is
		/// just "Cal_x".
		/// </summary>
		protected override void Initialize()
		{
			if (!m_Initialized)
			{
				m_dataBase = new DataContext(m_DatabaseConnection);
                String tblName = m_FileName + m_FileNameExtension;
				if ((m_FamilyList != null) && (m_CurrentFamily != null))
				{
					if (m_FamilyList.Contains(m_CurrentFamily))
					{
                        tblName = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
					}
				}
                m_InternalTableName = tblName;
                m_GenCalTableType = BuildCalTableType(tblName);

                // The generic methods are private, so the NonPublic flag is needed to find them
                // before MakeGenericMethod closes them over the emitted row type.
                m_GetRowGenericMethod = typeof(CheckSumCalFile).GetMethod("GetFileRow", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                m_SetRowGenericMethod = typeof(CheckSumCalFile).GetMethod("SetFileRow", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);                
                m_GetIndicesGenericMethod = typeof(CheckSumCalFile).GetMethod("GetIndices", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);                
                m_AddNewIndexesGenericMethod = typeof(CheckSumCalFile).GetMethod("AddNewIndexes", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);                
                m_GetInternalTableGenericMethod = typeof(CheckSumCalFile).GetMethod("GetInternalTable", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);                
                m_NotifyAllGenericMethod = typeof(CheckSumCalFile).GetMethod("NotifyAll", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);                
                // The parameter-type array picks the Copy overload that takes a single
                // SqlConnection.
                m_CopyGenericMethod = typeof(CheckSumCalFile).GetMethod("Copy", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(SqlConnection) }, null).MakeGenericMethod(m_GenCalTableType);                
                m_GetEntireTableGenericMethod = typeof(CheckSumCalFile).GetMethod("GetEntireTable", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                m_BlankGenericMethod = typeof(CheckSumCalFile).GetMethod("Blank", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);


				m_Initialized = true;
			}
		}

		/// <summary>
		/// Builds the expression db =&gt; db.GetTable&lt;T&gt;().Where(calFile =&gt;
		/// calFile.CalIndex.Equals(selectIndex)) and compiles it once. The result is cached in
		/// m_compiledGetValueQuery until Copy resets it to null.
		/// </summary>
		private Func<DataContext, Int32, IQueryable<T>> GetCompiledQuery<T>() where T : class, ICheckSumCalTable
		{
			if (m_compiledGetValueQuery == null)
			{
				var dbParam = Expression.Parameter(typeof(DataContext), "db");
				var selectIndexParam = Expression.Parameter(typeof(Int32), "selectIndex");

				// The filters keep only the Queryable.Where overload whose predicate is
				// Expression<Func<T,bool>>, which leaves out the overload that also passes the
				// element index; Single throws unless exactly one overload matches.
				MethodInfo whereMethod = typeof(System.Linq.Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
.Where(m1 => m1.Name == "Where"
					&& m1.IsGenericMethodDefinition == true
					&& m1.IsStatic == true
					&& m1.GetGenericArguments().Length == 1
					&& m1.GetParameters().Length == 2
					&& m1.ReturnType == (typeof(IQueryable<>).MakeGenericType(m1.GetGenericArguments()[0]))
					&& (m1.GetParameters().Select(p1 => p1.ParameterType)).SequenceEqual(new Type[] { typeof(IQueryable<>).MakeGenericType(m1.GetGenericArguments()[0]), typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m1.GetGenericArguments()[0], typeof(bool))) })).Single().MakeGenericMethod(typeof(T));

				var rowParam = Expression.Parameter(typeof(T), "calFile");

				// Expression.Quote wraps the predicate lambda so Where receives it as an
				// expression tree, which LINQ to SQL translates into SQL, and not as a compiled
				// delegate.
				var whereCall = Expression.Call(whereMethod, new Expression[] { Expression.Call(dbParam, typeof(DataContext).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
.Where(m1 => m1.Name == "GetTable"
									&& m1.IsGenericMethodDefinition == true
									&& m1.IsStatic == false
									&& m1.GetGenericArguments().Length == 1
									&& m1.GetParameters().Length == 0
									&& m1.ReturnType == (typeof(Table<>).MakeGenericType(m1.GetGenericArguments()[0]))
									&& (m1.GetParameters().Select(p1 => p1.ParameterType)).SequenceEqual(new Type[] { })).Single().MakeGenericMethod(typeof(T))), Expression.Quote(Expression.Lambda(Expression.Call(Expression.Property(rowParam, typeof(ICheckSumCalTable).GetMethod("get_CalIndex", new Type[] { })), (typeof(Int32).GetMethod("Equals", new Type[] { typeof(Int32) })), selectIndexParam), new ParameterExpression[]{rowParam})) });

				m_compiledGetValueQuery = CompiledQuery.Compile<DataContext, Int32, IQueryable<T>>(Expression.Lambda<Func<DataContext, Int32, IQueryable<T>>>(whereCall, new ParameterExpression[] { dbParam, selectIndexParam }));
				return (Func<DataContext, Int32, IQueryable<T>>)m_compiledGetValueQuery;
			}
			return (Func<DataContext, Int32, IQueryable<T>>)m_compiledGetValueQuery;
		}
		
        //Functions below call GetCompiledQuery to allow full compiled queries in Linq.  These are reflection
        //calls that activate the function calls created above.

		private CalRow GetFileRow<T>(Int32 index) where T : class, ICheckSumCalTable
		{
			CalRow retVal = new CalRow();
            lock (m_DatabaseConnection)
            {
                // Only the first match is used; CalIndex is the primary key of the emitted type,
                // so at most one row is expected.
                foreach (T queryResult in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
					retVal = new CalRow(
					queryResult.SerialNumber,         
					queryResult.CheckSum         
                );
                break;
                }
            }
			// A database row always wins over a pending row with the same index.
			if ((!retVal.RowFound) && (m_pendingAdds.ContainsKey(index)))
			{
				retVal = m_pendingAdds[index];
			}
			return retVal;
		}

		private Boolean SetFileRow<T>(Int32 index, CalRow valueRow, Boolean addRow) where T : class, ICheckSumCalTable, new()
		{
			Boolean foundIt = false;
			lock (m_DatabaseConnection)
			{
                // The entity is tracked by m_dataBase, so assigning its properties only records
                // the change in the DataContext; nothing is written until a submit.
                foreach (T queryResult in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
					queryResult.SerialNumber = valueRow.SerialNumber;					
					queryResult.CheckSum = valueRow.CheckSum;					
					foundIt = true;
                    break;
                }
			}

		
			CalRow dummy = new CalRow(
					valueRow.SerialNumber,					
					valueRow.CheckSum					
			);

            if (foundIt)
			{
				SendItemChanged(index, dummy);
				return true;
			}
			else if (m_pendingAdds.ContainsKey(index))
			{
				m_pendingAdds.Remove(index);
				m_pendingAdds.Add(index, dummy);
                SendItemChanged(index, dummy);
				return true;
			}
			else if (addRow)
			{
				m_pendingAdds.Add(index, dummy);
                SendItemChanged(index, dummy);

                return true;
			}

			// No ItemChanged event is raised when the write is rejected.
			return false;
		}

		/// <summary>
		/// Converts each pending row into a new instance of the emitted type and queues it with
		/// InsertOnSubmit; it does not submit. The pending list is cleared afterwards, so each row
		/// is queued only once.
		/// </summary>
		private void AddNewIndexes<T>() where T : class, ICheckSumCalTable, new()
		{			
			lock (m_DatabaseConnection)
			{
				Table<T> dataBase = m_dataBase.GetTable<T>();                
				foreach (KeyValuePair<int, CheckSumCalFile.CalRow> entry in m_pendingAdds) 
				{
					T row = new T();
                
                    row.CalIndex = entry.Key;
					
					row.SerialNumber = entry.Value.SerialNumber;
            
					row.CheckSum = entry.Value.CheckSum;
           
					dataBase.InsertOnSubmit(row);
                    
				}
				m_pendingAdds.Clear();
			}
		}

        /// <summary>
        /// Reads only database rows, so pending adds are missing from the result; ToDictionary
        /// would throw on a duplicate CalIndex.
        /// </summary>
        private Dictionary<int, CalRow> GetEntireTable<T>() where T : class, ICheckSumCalTable
        {
            
			Dictionary<Int32, CalRow> retVal;
			Table<T> dataBase = m_dataBase.GetTable<T>();

			lock (m_DatabaseConnection)
			{
                retVal = dataBase.Select(calFile => calFile).ToDictionary(k => k.CalIndex, e => new CalRow(
					e.SerialNumber,					
					e.CheckSum					
				));
			}
            return retVal;
		}
		
		// Queues the deletion of every row; Blank submits it.
		private void Blank<T>() where T : class, ICheckSumCalTable, new()
		{
			lock (m_DatabaseConnection)
			{
				Table<T> dataBase = m_dataBase.GetTable<T>();
				// ToList loads the rows first, so DeleteAllOnSubmit receives tracked entities it
				// can mark for deletion.
				dataBase.DeleteAllOnSubmit(dataBase.Select(calFile => calFile).ToList());
			}
		}

		/// <summary>
		/// Replaces this table's rows with those from the same-named table on fromDb. The local
		/// rows are deleted and submitted first, then the source rows are streamed into the table
		/// with SqlBulkCopy under m_CopyTransaction.
		/// </summary>
		private void Copy<T>(SqlConnection fromDb) where T : class, ICheckSumCalTable
		{
			lock (m_DatabaseConnection)
			{
				lock (fromDb)
				{
					Table<T> dataBase = m_dataBase.GetTable<T>();

					var allInTable = dataBase.Select(calFile => calFile).ToList();
					dataBase.DeleteAllOnSubmit(allInTable);

					SafeSubmit();

					// The source table is read with raw SQL, which means fromDb must hold a table
					// named exactly like this file's internal table.
					SqlCommand source = new SqlCommand("SELECT * FROM " + m_InternalTableName, fromDb);
					SqlDataReader rdr = source.ExecuteReader();

					using (SqlBulkCopy bc = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
					{
						try
						{
							bc.DestinationTableName = m_InternalTableName;
                            
							bc.WriteToServer(rdr);
						}
						catch (Exception e)
						{
							// The caught exception is rethrown with "Error in Copy" and its
							// message; the finally block still closes the reader.
							throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
						}
						finally
						{
							rdr.Close();
						}
					}
					// The bulk copy bypasses the DataContext, so a fresh context is created so
					// that later reads do not come from entities the old context still tracks; the
					// cached compiled query is dropped along with it.
					m_dataBase = new DataContext(m_DatabaseConnection);
					m_compiledGetValueQuery = null;
				}
			}
		}
		
		/// <summary>
		/// Raises ItemChanged once for every database row. The query runs under the connection
		/// lock, but the events fire after the lock is released, so handlers never run while it is
		/// held.
		/// </summary>
		private void NotifyAll<T>() where T : class, ICheckSumCalTable, new()
		{
			List<T> results;
			Table<T> dataBase = m_dataBase.GetTable<T>();
			Expression<Func<T, T>> whereConstraint = calfile => calfile;
			IQueryable<T> selectQuery = dataBase.Select(whereConstraint);
			lock (m_DatabaseConnection)
			{
				results = selectQuery.ToList();
			}
			foreach (T row in results)
			{
				CalRow dummy = new CalRow(
					row.SerialNumber,					
					row.CheckSum					
				);
				SendItemChanged(row.CalIndex, dummy);

			}
		}
		
		private System.Collections.Generic.List<Int32> GetIndices<T>() where T : class, ICheckSumCalTable
		{
			Table<T> dataBase = m_dataBase.GetTable<T>();

			lock (m_DatabaseConnection)
            {
                return dataBase.Select(calFile => calFile.CalIndex).ToList<Int32>();	
            }
        }

		/// <summary>
		/// Returned as Object because callers reach this through reflection and do not know the
		/// emitted type at compile time.
		/// </summary>
		private Object GetInternalTable<T>() where T : class, ICheckSumCalTable
		{
			return m_dataBase.GetTable<T>();
		}

		#region events

		/// <summary>
		/// Raised by SendItemChanged for every successful SetFileRow and for each row visited by
		/// NotifyAll.
		/// </summary>
		public event ItemChangedEventHandler ItemChanged;

		public delegate void ItemChangedEventHandler(object sender, CheckSumCalFileChangedEventArgs e);

		#endregion
        
		/// <summary>
		/// Emits a public class named after the table, in a new run-only dynamic assembly on each
		/// call. The class implements ICheckSumCalTable and carries LINQ to SQL mapping attributes.
		/// The first property that reflection returns for TableAttribute is set to the table name.
		/// </summary>
		private Type BuildCalTableType(string tableName)
		{
			m_InternalTableName = tableName;

			AssemblyName aName = new AssemblyName("GenericCalTable");
            AppDomain currentDomain = AppDomain.CurrentDomain;
            AssemblyBuilder ab = currentDomain.DefineDynamicAssembly(aName, AssemblyBuilderAccess.Run);
            ModuleBuilder mb = ab.DefineDynamicModule(aName.Name);
            TypeBuilder tb = mb.DefineType(tableName, TypeAttributes.Public);
			tb.AddInterfaceImplementation(typeof(ICheckSumCalTable));
			PropertyInfo[] tableAttrProperties = typeof(TableAttribute).GetProperties();
			CustomAttributeBuilder tableAttrBuilder = new CustomAttributeBuilder(typeof(TableAttribute).GetConstructor(Type.EmptyTypes),
				new object[] { },
				new PropertyInfo[] { tableAttrProperties[0] },
				new object[] { tableName });

			tb.SetCustomAttribute(tableAttrBuilder);
			
			Type colDataType = typeof(ColumnAttribute);

			// CalIndex is the primary key, mapped as "Int NOT NULL", and its Storage names the
			// backing field so that LINQ to SQL fills the field directly.
			PropertyBuilder propBuilder = BuildFieldAndProperty(tb, "CalIndex", typeof(Int32));
			CustomAttributeBuilder attrBuilder = new CustomAttributeBuilder(colDataType.GetConstructor(Type.EmptyTypes),
						new object[] { },
						new PropertyInfo[] { colDataType.GetProperty("Storage"), colDataType.GetProperty("DbType"), colDataType.GetProperty("IsPrimaryKey") },
						new object[] { "m_CalIndex", "Int NOT NULL", true });

			propBuilder.SetCustomAttribute(attrBuilder);

			// Example mappings: System.String gives "varchar(500)" with no NOT NULL; System.Int32
			// gives "Int NOT NULL"; a nullable Int32, whose type name contains both "Int" and
			// "Nullable", gives "Int".
			foreach (var key in m_TableColumns.Keys)
			{
				String coltype = m_TableColumns[key].ToString();
				var stringbuilder = new StringBuilder();
				if (coltype.Contains("String"))
				{
					stringbuilder.Append("varchar(500)");
				}
				else
				{
					if (coltype.Contains("Int"))
					{
						stringbuilder.Append("Int");
					}
					else if (coltype.Contains("Double"))
					{
						stringbuilder.Append("Float");
					}
					else if (coltype.Contains("Bool"))
					{
						stringbuilder.Append("Bit");
					}
					if (!coltype.Contains("Nullable"))
					{
						stringbuilder.Append(" NOT NULL");
					}
				}
				propBuilder = BuildFieldAndProperty(tb, key, m_TableColumns[key]);
				attrBuilder = new CustomAttributeBuilder(colDataType.GetConstructor(Type.EmptyTypes),
						new object[] { },
						new PropertyInfo[] { colDataType.GetProperty("Name"), colDataType.GetProperty("Storage"), colDataType.GetProperty("DbType") },
						new object[] { key, "m_" + key, stringbuilder.ToString() });
				propBuilder.SetCustomAttribute(attrBuilder);
			}

			return tb.CreateType();
		}
		/// <summary>
		/// Defines a private field "m_" + name with a public get/set property over it. The
		/// accessors are emitted as plain field load and store IL and then mapped onto the matching
		/// ICheckSumCalTable accessors, so code that only knows the interface can read and write
		/// the emitted row.
		/// </summary>
		private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
		{
			FieldBuilder fieldBuilder = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);
			PropertyBuilder propBuilder = tb.DefineProperty(name, System.Reflection.PropertyAttributes.None, fieldType, null);

			// Virtual is required so DefineMethodOverride can map the method to the interface.
			MethodBuilder setPropMthdBldr = tb.DefineMethod("set_" + name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof(void), new Type[] { fieldType });
			ILGenerator setIl = setPropMthdBldr.GetILGenerator();

			setIl.Emit(OpCodes.Ldarg_0);
			setIl.Emit(OpCodes.Ldarg_1);
			setIl.Emit(OpCodes.Stfld, fieldBuilder);
			setIl.Emit(OpCodes.Ret);

			propBuilder.SetSetMethod(setPropMthdBldr);
			tb.DefineMethodOverride(setPropMthdBldr, typeof(ICheckSumCalTable).GetMethod("set_" + name));

			MethodBuilder getPropMthdBldr = tb.DefineMethod("get_" + name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.NewSlot | MethodAttributes.Virtual, fieldType, Type.EmptyTypes);
			ILGenerator getIl = getPropMthdBldr.GetILGenerator();

			getIl.Emit(OpCodes.Ldarg_0);
			getIl.Emit(OpCodes.Ldfld, fieldBuilder);
			getIl.Emit(OpCodes.Ret);

			propBuilder.SetGetMethod(getPropMthdBldr);

			tb.DefineMethodOverride(getPropMthdBldr, typeof(ICheckSumCalTable).GetMethod("get_" + name));
			return propBuilder;
		}
		/// <summary>
		/// Each event carries a new CheckSumCalFileChangedEventArgs holding the index and the row;
		/// nothing happens when there are no subscribers.
		/// </summary>
		private void SendItemChanged(Int32 index, CalRow value)
		{
			if (ItemChanged != null)
			{
                ItemChanged(this, new CheckSumCalFileChangedEventArgs(index, value));
			}
		}		
	}
}
