/*
 * Presents a database table of string index/value pairs as a string-keyed cal file. On first use,
 * Initialize works out the table and column names, emits a LINQ to SQL mapped type for them at
 * runtime, and binds each private generic worker method to that type with MakeGenericMethod.
 * Public members take m_Lock, call Initialize and then invoke the bound worker by reflection; the
 * workers lock m_DatabaseConnection around database access. New indexes set with addRow wait in
 * m_pendingAdds until AddNewIndexes queues them for insertion, and reads check the table first and
 * then the pending adds. ItemChanged fires for each successful set and, from NotifyAll, once for
 * every stored row.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Data.SqlClient;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using System.Reflection.Emit;
using System.Data.Linq.SqlClient;
using System.Linq.Expressions;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class StringCalFile : BaseCalFile
    {
        /// <summary>
        /// Set by BuildCalTableType to the resolved table name; it is passed unquoted to
        /// SqlBulkCopy and through QuoteTableName when building SQL text.
        /// </summary>
        private string m_InternalTableName = null;
        /// <summary>
        /// Null until it is assigned or defaulted to "Index" in Initialize.
        /// </summary>
        private string m_IndexColumnName = null;

        /// <summary>
        /// Each of these holds a worker method closed over the runtime table type by Initialize,
        /// and each is null until Initialize has run.
        /// </summary>
        private MethodInfo m_GetValueGenericMethod = null;
        private MethodInfo m_SetValueGenericMethod = null;
        private MethodInfo m_GetIndicesGenericMethod = null;
        private MethodInfo m_GetEntireTableGenericMethod = null;
        private MethodInfo m_CopyDictionaryGenericMethod = null;

        /// <summary>
        /// Handlers raised from SetValue run while m_Lock is held, because SetValue keeps the lock
        /// for the whole reflective call.
        /// </summary>
        public delegate void ItemChangedEventHandler(object sender, StringCalFileChangedEventArgs e);
        public event ItemChangedEventHandler ItemChanged;

        // Caching by holding on to queued adds until commit.
        private Dictionary<string, string> m_pendingAdds;

        /// <summary>
        /// Static, so every instance shares one dynamic assembly and module. DefineType refuses a
        /// name twice, so a table and columns built before reuse their type.
        /// </summary>
        private static AssemblyBuilder m_AssemblyBuilder = null;
        /// <summary>
        /// Created together with the assembly on first use, and every generated table type is
        /// defined in it.
        /// </summary>
        private static ModuleBuilder m_ModuleBuilder = null;
        /// <summary>
        /// Keyed by "table/indexColumn/valueColumn", for example "AmpTbl/Index/Value", so each
        /// combination is emitted only once per process.
        /// </summary>
        private static Dictionary<string, Type> m_BuiltTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Only the pending-add cache is created here; nothing touches the database until
        /// Initialize.
        /// </summary>
        public StringCalFile()
        {
            m_pendingAdds = new Dictionary<string, string>();
        }

        public string IndexColumnName
        {
            get 
            {
                return m_IndexColumnName;
            }
            set 
            {
                // The column name is baked into the emitted type's ColumnAttribute, so it can only
                // change before initialization.
                if (m_Initialized == false)
                {
                    m_IndexColumnName = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set IndexColumnName anymore");
                }
            }
        }

        /// <summary>
        /// A missing index is reported as IndexOutOfRangeException rather than null. The setter
        /// passes addRow false, so it can update rows but never add new ones.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public string this[string index]
        {
            get 
            { 
                string retVal = GetValue(index);
                // GetValue also returns null for a stored row whose Value is null, so reading such
                // a row throws here as well.
                if(retVal == null)
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
                return retVal; 
            }
            set
            {
                if(!SetValue(index, value, false))
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
            }
        }

        /// <summary>
        /// Yields null when there is no connection; otherwise it yields the stored indices followed
        /// by the pending-add keys.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public List<String> Indices
        {
            get 
            {
                lock (m_Lock)
                {
                    if (m_DatabaseConnection != null)
                    {
                        Initialize();
                        // The array is empty because GetIndices takes no parameters.
                        return (List<String>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Yields the stored value for index, else the pending-add value, else null.
        /// </summary>
        public string GetValue(string index)
        {
            lock (m_Lock)
            {
                Initialize();
                return (string)m_GetValueGenericMethod.Invoke(this, new object[] { index } );
            }
        }

        /// <summary>
        /// Yields true when an existing row or pending add is updated, or when addRow queues a new
        /// one. A row update only changes the entity tracked by m_dataBase, so it is saved by a
        /// later submit.
        /// </summary>
        public bool SetValue(string index, string value, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();
                return (bool)m_SetValueGenericMethod.Invoke(this, new object[] { index, value, addRow });
            }
        }

        /// <summary>
        /// Only stored rows are returned; pending adds are left out.
        /// </summary>
        public Dictionary<string, string> GetTable()
        {
            lock (m_Lock)
            {
                Initialize();
                return (Dictionary<string, string>)m_GetEntireTableGenericMethod.Invoke(this, new object[] { });
            }
        }

        /// <summary>
        /// Replaces the table contents with values inside InTransaction, then calls DoNotify after
        /// m_Lock has been released.
        /// </summary>
        public void CopyFrom(Dictionary<string, string> values)
        {
            lock (m_Lock)
            {
                Initialize();

                // Pending adds are dropped first. Otherwise an index missing from values could
                // still be read from the cache, or be inserted by a later AddNewIndexes.
                ClearPendingAdds();

                InTransaction(() => m_CopyDictionaryGenericMethod.Invoke(this, new object[] { values }));
            }

            DoNotify();
        }

        /// <summary>
        /// All work happens on the first call only. The table name is the file name plus extension,
        /// with "_" and the family appended when the current family is in the family list; for
        /// example "Amp" + "Tbl" with family "B" gives "AmpTbl_B".
        /// </summary>
        protected override void Initialize()
        {
            // This is where the runtime imports a table
            if (m_Initialized == false)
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

                // The value column is chosen once: an existing choice is kept, then
                // DefaultValueColumn if it is non-empty, else "Value".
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

                // Null, empty and whitespace-only names all fall back to "Index".
                if (m_IndexColumnName == null || string.IsNullOrWhiteSpace(m_IndexColumnName))
                {
                    m_IndexColumnName = "Index";
                }

                // The type must exist before the MakeGenericMethod calls below, since each worker
                // is closed over it.
                m_GenCalTableType = this.BuildCalTableType(tableName);

                // Lookups are by name, so a worker rename fails here at runtime rather than at
                // compile time. A second overload with the same name would make GetMethod throw
                // AmbiguousMatchException.
                MethodInfo getValueMethod = typeof(StringCalFile).GetMethod("GetFileValue", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                m_GetValueGenericMethod = getValueMethod.MakeGenericMethod(m_GenCalTableType);

                MethodInfo setValueMethod = typeof(StringCalFile).GetMethod("SetFileValue", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                m_SetValueGenericMethod = setValueMethod.MakeGenericMethod(m_GenCalTableType);

                MethodInfo addNewIndexesMethod = typeof(StringCalFile).GetMethod("AddNewIndexes", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                m_AddNewIndexesGenericMethod = addNewIndexesMethod.MakeGenericMethod(m_GenCalTableType);

                // Copy has two overloads, so each one is picked by its exact parameter type list.
                MethodInfo copyMethod = typeof(StringCalFile).GetMethod("Copy", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(System.Data.SqlClient.SqlConnection) }, null);
                m_CopyGenericMethod = copyMethod.MakeGenericMethod(m_GenCalTableType);

                MethodInfo copyDictionaryMethod = typeof(StringCalFile).GetMethod("Copy", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Dictionary<string, string>) }, null);
                m_CopyDictionaryGenericMethod = copyDictionaryMethod.MakeGenericMethod(m_GenCalTableType);

                MethodInfo notifyAllMethod = typeof(StringCalFile).GetMethod("NotifyAll", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                m_NotifyAllGenericMethod = notifyAllMethod.MakeGenericMethod(m_GenCalTableType);

                MethodInfo getIndicesMethod = typeof(StringCalFile).GetMethod("GetIndices", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                m_GetIndicesGenericMethod = getIndicesMethod.MakeGenericMethod(m_GenCalTableType);

                MethodInfo getInternalTableMethod = typeof(StringCalFile).GetMethod("GetInternalTable", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                m_GetInternalTableGenericMethod = getInternalTableMethod.MakeGenericMethod(m_GenCalTableType);

                // GetEntireTable and Blank are private instance methods, so NonPublic | Instance
                // is enough to find them.
                MethodInfo getEntireTableMethod = typeof(StringCalFile).GetMethod("GetEntireTable", BindingFlags.NonPublic | BindingFlags.Instance);
                m_GetEntireTableGenericMethod = getEntireTableMethod.MakeGenericMethod(m_GenCalTableType);

                MethodInfo blankMethod = typeof(StringCalFile).GetMethod("Blank", BindingFlags.Instance | BindingFlags.NonPublic);
                m_BlankGenericMethod = blankMethod.MakeGenericMethod(m_GenCalTableType);

                // This is set last, so an exception above leaves the instance uninitialized and
                // the next call runs everything again; the type cache avoids emitting the type
                // twice.
                m_Initialized = true;
            }
        }

        /// <summary>
        /// Discards queued new rows without inserting them.
        /// </summary>
        protected override void ClearPendingAdds()
        {
            m_pendingAdds.Clear();
        }

        protected override bool ValidItemChangedHandler()
        {
            // True only when ItemChanged has at least one subscriber.
            return ItemChanged != null;
        }

        /// <summary>
        /// Builds the expression db.GetTable&lt;T&gt;().Where(calFile =&gt;
        /// calFile.Index.Equals(selectIndex)) by hand and compiles it once with
        /// CompiledQuery.Compile. The result is cached in m_compiledGetValueQuery until a Copy sets
        /// it back to null.
        /// </summary>
        private Func<DataContext, string, IQueryable<T>> GetCompiledQuery<T>() where T : class, IStringCalTable
        {

            if (m_compiledGetValueQuery == null)
            {
                ParameterExpression prmDbRow = Expression.Parameter(typeof(DataContext), "db");
                ParameterExpression prmSelectIndex = Expression.Parameter(typeof(string), "selectIndex");

                // Picks the Queryable.Where overload whose predicate is Expression<Func<T,bool>>,
                // not the one that also takes an int position. Single throws unless exactly one
                // method matches.
                var whereMethod = typeof(Queryable).GetMethods().Single(
                    m => m.Name == "Where"
                         && m.IsGenericMethodDefinition
                         && m.IsStatic == true
                         && m.GetGenericArguments().Length == 1
                         && m.GetParameters().Length == 2
                         && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])
                         && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(
                             new Type[] { 
                                 typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), 
                                 typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(Boolean)))})).MakeGenericMethod(typeof(T));
            
                // The call to the parameterless generic DataContext.GetTable<T>() on the db
                // parameter, which is kept apart from the non-generic GetTable(Type).
                MethodCallExpression getTableMethodCallExp = Expression.Call(
                    prmDbRow,
                    typeof(DataContext).GetMethods().Single(
                        m => m.Name == "GetTable"
                             && m.IsGenericMethodDefinition
                             && m.IsStatic == false
                             && m.GetGenericArguments().Length == 1
                             && m.GetParameters().Length == 0
                             && m.ReturnType == typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0])
                             && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] {})).MakeGenericMethod(typeof(T)));

                // The predicate compares each row's Index with the outer selectIndex parameter,
                // which the inner lambda captures.
                ParameterExpression prmCalFile = Expression.Parameter(typeof(T), "calFile");
                LambdaExpression lambda = Expression.Lambda<Func<T, bool>>(
                    Expression.Call(
                        Expression.Property(
                            prmCalFile,
                            typeof(IStringCalTable).GetMethod("get_Index", new Type[] { })),
                        typeof(string).GetMethod("Equals", new Type[] { typeof(string)}),
                        prmSelectIndex),
                    prmCalFile);

                // Quoting hands Where an expression tree instead of a delegate, so LINQ to SQL can
                // translate the filter into SQL.
                Expression lambdaQuoteExp = Expression.Quote(lambda);
                
                Expression whereExp = Expression.Call(null, whereMethod, getTableMethodCallExp, lambdaQuoteExp);

                // The outer lambda takes (db, selectIndex), matching the Func signature returned
                // to callers.
                Expression<Func<DataContext, string, IQueryable<T>>> compiledLambda = Expression.Lambda<Func<DataContext, string, IQueryable<T>>>(whereExp, prmDbRow, prmSelectIndex);
                
                m_compiledGetValueQuery = CompiledQuery.Compile(compiledLambda);
            }

            return (Func<DataContext, string, IQueryable<T>>)m_compiledGetValueQuery;
        }

        /// <summary>
        /// At most one row can match because Index is the primary key. The pending value is used
        /// only when no row matched or the row's value was null.
        /// </summary>
        private string GetFileValue<T>(string index) where T : class, IStringCalTable
        {
            string value = null;
            lock (m_DatabaseConnection)
            {
                // Enumerating the query runs the SQL, which is why it sits inside the connection
                // lock.
                foreach (T calFile in GetCompiledQuery<T>()(m_dataBase, index))
                {
                    value = calFile.Value;
                    break;
                }
            }

            if (value == null && m_pendingAdds.ContainsKey(index))
            {
                value = m_pendingAdds[index];
            }

            return value;
        }

        /// <summary>
        /// Tries, in order, an existing row, an existing pending add, and then, when addRow is set,
        /// a new pending add.
        /// </summary>
        private bool SetFileValue<T>(string index, string value, bool addRow) where T : class, IStringCalTable, new()
        {
            bool retVal = false;

            lock (m_DatabaseConnection)
            {
                foreach (T calFile in GetCompiledQuery<T>()(m_dataBase, index))
                {
                    // Changes the tracked entity only; nothing reaches the database until
                    // m_dataBase is submitted.
                    calFile.Value = value;
                    retVal = true;
                    break;
                }
            }

            if (retVal)
            {
                SendItemChanged(index, value);
                return true;
            }

            // Remove then Add replaces the queued value for an index that is not stored yet.
            if(m_pendingAdds.ContainsKey(index))
            {
                m_pendingAdds.Remove(index);
                m_pendingAdds.Add(index, value);
                SendItemChanged(index, value);
                return true;
            }

            // For example, SetValue("F1", "3", true) on an empty table queues F1=3, and
            // GetValue("F1") then returns "3".
            if(addRow)
            {         
                m_pendingAdds.Add(index, value);
                SendItemChanged(index, value);
                return true;
            }

            // Reached only when the index is unknown and addRow is false.
            return false;
        }

        /// <summary>
        /// Queues an insert for every pending add and empties the cache; the caller must submit
        /// m_dataBase before the rows are stored.
        /// </summary>
        private void AddNewIndexes<T>() where T : class, IStringCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> calTable = m_dataBase.GetTable<T>();

                foreach (KeyValuePair<string, string> pair in m_pendingAdds)
                {
                    T newCalFile = new T();
                    newCalFile.Index = pair.Key;
                    newCalFile.Value = pair.Value;

                    calTable.InsertOnSubmit(newCalFile);
                }

                // Clearing after queueing stops the same rows from being queued twice.
                m_pendingAdds.Clear();
            }
        }

        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        private void Blank<T>() where T : class, IStringCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> calTable = m_dataBase.GetTable<T>();
                // ToList loads every row so that DeleteAllOnSubmit gets concrete tracked entities.
                calTable.DeleteAllOnSubmit(calTable.Select(calFile => calFile).ToList());
            }
        }

        /// <summary>
        /// Replaces this table's rows with every row of the table of the same name on fromDb,
        /// holding the locks of both connections.
        /// </summary>
        private void Copy<T>(SqlConnection fromDb) where T : class, IStringCalTable
        {
            lock (m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    //First clear this table
                    Table<T> calDb = m_dataBase.GetTable<T>();

                    // The rows are materialized before DeleteAllOnSubmit, and SafeSubmit sends the
                    // delete, in the copy's transaction, before the bulk copy runs.
                    IEnumerable<T> calFiles = calDb.Select(calFile => calFile).ToList();
                    calDb.DeleteAllOnSubmit<T>(calFiles);
                    SafeSubmit();

                    // Copy entire file from source
                    lock (m_DatabaseConnection)
                    {
                        // SELECT * feeds SqlBulkCopy without column mappings, which map by
                        // ordinal, so the source column order must match the destination.
                        SqlCommand cmd = new SqlCommand("SELECT * FROM " + QuoteTableName(m_InternalTableName), fromDb);
                        SqlDataReader reader = cmd.ExecuteReader();

                        // The bulk copy runs under m_CopyTransaction, in the same transaction as
                        // the delete sent by SafeSubmit above.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                        {
                            try
                            {
                                bulkCopy.DestinationTableName = m_InternalTableName;
                                bulkCopy.WriteToServer(reader);
                            }
                            catch (Exception e)
                            {
                                // Callers get a plain Exception whose message is "Error in Copy",
                                // a newline and the original message.
                                throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
                            }
                            finally
                            {
                                // The reader is closed whether or not the copy succeeds.
                                reader.Close();
                            }
                        }

                        // A fresh DataContext holds no entities loaded before the copy, and the
                        // cached query is cleared so the next read builds a new one.
                        m_dataBase = new DataContext(m_DatabaseConnection);

                        m_compiledGetValueQuery = null;
                    }
                }
            }
        }

        /// <summary>
        /// Empties the table with a direct DELETE and then inserts one row per pair; an empty
        /// dictionary leaves the table empty.
        /// </summary>
        private void Copy<T>(Dictionary<string, string> values) where T : class, IStringCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                //First clear this table
                m_dataBase.ExecuteCommand("DELETE FROM " + QuoteTableName(m_InternalTableName));
                // The old context could still track entities for the rows just deleted by SQL, so
                // inserts go through a new one.
                m_dataBase = new DataContext(m_DatabaseConnection);

                Table<T> calDb = m_dataBase.GetTable<T>();

                foreach (KeyValuePair<string, string> pair in values)
                {
                    T newCalFile = new T();
                    newCalFile.Index = pair.Key;
                    newCalFile.Value = pair.Value;

                    calDb.InsertOnSubmit(newCalFile);
                }

                // The context was replaced above, so the compiled query is cleared as well.
                SafeSubmit();
                m_compiledGetValueQuery = null;
            }
        }

        /// <summary>
        /// Brackets each dot-separated part and doubles any "]" inside it; for example "dbo.Amp]x"
        /// becomes "[dbo].[Amp]]x]".
        /// </summary>
        private static string QuoteTableName(string tableName)
        {
            return string.Join(".", tableName.Split('.').Select(part => "[" + part.Replace("]", "]]") + "]"));
        }

        /// <summary>
        /// Raises ItemChanged once per stored row; pending adds are not included. The query runs
        /// inside the lock, and handlers are called after it is released.
        /// </summary>
        private void NotifyAll<T>() where T : class, IStringCalTable, new()
        {
            List<T> calTable;
            var calTableQuery = m_dataBase.GetTable<T>().Select(calfile => calfile);

            lock (m_DatabaseConnection)
            {
                calTable = calTableQuery.ToList();
            }

            foreach (T calFile in calTable)
            {
                SendItemChanged(calFile.Index, calFile.Value);
            }
        }

        /// <summary>
        /// Stored indices come first and pending-add keys follow; the cache is copied with ToList
        /// before iterating.
        /// </summary>
        private List<String> GetIndices<T>() where T : class, IStringCalTable
        {
            List<String> retVal;
            Table<T> calTable = m_dataBase.GetTable<T>();
            lock (m_DatabaseConnection)
            {
                retVal = calTable.Select(calFile => calFile.Index).ToList();
            }

            m_pendingAdds.ToList().ForEach(delegate(KeyValuePair<string, string> row)
            {
                 retVal.Add(row.Key);
            });
             
            return retVal;
        }

        /// <summary>
        /// ToDictionary keys on Index, which is unique because it is the primary key.
        /// </summary>
        private Dictionary<string, string> GetEntireTable<T>() where T : class, IStringCalTable
        {
            Table<T> calTable = m_dataBase.GetTable<T>();
            Dictionary<string, string> retVal;

            lock (m_DatabaseConnection)
            {
                retVal = calTable.Select(calFile => calFile).ToDictionary(k => k.Index, e => e.Value);
            }
            
            return retVal;
        }

        /// <summary>
        /// Returned as object because callers reach this only through reflection, with no
        /// compile-time T.
        /// </summary>
        private object GetInternalTable<T>() where T : class, IStringCalTable
        {
            return m_dataBase.GetTable<T>();
        }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        private void SendItemChanged(string index, string value)
        {
            if (ItemChanged != null)
            {
                ItemChanged(this, new StringCalFileChangedEventArgs(index, value));
            }
        }

        // Builds the mapped table type at runtime instead of defining the structures at compile-time.
        private Type BuildCalTableType(String tableName)
        {
            // Set even when a cached type is returned, so the SQL in the Copy methods targets this
            // instance's table.
            m_InternalTableName = tableName;

            const String assemblyName = "GenericCalTable";

            AssemblyName assemblyNameToUse = new AssemblyName(assemblyName);
            // The assembly and module are created once per AppDomain, on first use by any
            // instance.
            if (m_AssemblyBuilder == null)
            {
                m_AssemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(
                    assemblyNameToUse,
                    AssemblyBuilderAccess.RunAndSave);
                m_ModuleBuilder = m_AssemblyBuilder.DefineDynamicModule(assemblyName);
            }
            
            // Both column names are part of the key because they are baked into attributes, so the
            // same table with another value column gets its own type.
            string typeName = tableName + "/" + m_IndexColumnName + "/" + m_CurrentValueColumn;
            if (m_BuiltTypes.ContainsKey(typeName))
            {
                return m_BuiltTypes[typeName];
            }
            // The IStringCalTable accessors are bound through explicit overrides in
            // BuildFieldAndProperty.
            TypeBuilder tb = m_ModuleBuilder.DefineType(typeName, TypeAttributes.Public);
            tb.AddInterfaceImplementation(typeof(IStringCalTable));

            PropertyBuilder indexPropertyBuilder = BuildFieldAndProperty(tb, "Index", typeof(string));
            PropertyBuilder valuePropertyBuilder = BuildFieldAndProperty(tb, "Value", typeof(string));

            // Add the table custom attribute to the type
            PropertyInfo[] tablePropertyInfoArray = typeof(TableAttribute).GetProperties();

            // Maps the type to tableName by assigning it to the first TableAttribute property that
            // GetProperties returns.
            CustomAttributeBuilder customAttrTableBuilder = new CustomAttributeBuilder(
                typeof(TableAttribute).GetConstructor(Type.EmptyTypes),   // Type of the Custom Attribute that we are going to apply to our type builder instance and its constructor.
                new object[] { },   // Parameters of the constructor to use when constructing our Custom attribute.
                new PropertyInfo[] {   // Properties that we will be assigning a value
                    tablePropertyInfoArray[0]
                },   // Each property that we set here has to have an associated value in the next argument.  Note same number of items as previous param below.
                new object[] {     // The values to assign to the properties above, in corresponding sequence.
                    tableName
                }
            );
            tb.SetCustomAttribute(customAttrTableBuilder);    // Apply the custom attribute to the type builder that we have been creating in this function.

            // Add the various column attribute to the index property builder
            Type colAttrType = typeof(ColumnAttribute);
            // The primary-key flag is what lets LINQ to SQL identify rows for updates and deletes.
            // Storage "m_Index" must match the field emitted by BuildFieldAndProperty.
            CustomAttributeBuilder customAttrIdBuilder = new CustomAttributeBuilder(
                colAttrType.GetConstructor(Type.EmptyTypes),
                new object[] { },
                new PropertyInfo[] {
                    colAttrType.GetProperty("Name"),
                    colAttrType.GetProperty("Storage"),
                    colAttrType.GetProperty("DbType"),
                    colAttrType.GetProperty("IsPrimaryKey")
                },
                new object[] {
                    m_IndexColumnName,
                    "m_Index",
                    "varchar(500)",
                    true
                }
            );
            indexPropertyBuilder.SetCustomAttribute(customAttrIdBuilder);

            // Add the various column attribute to the value property builder
            CustomAttributeBuilder customAttrValueBuilder = new CustomAttributeBuilder(
                colAttrType.GetConstructor(Type.EmptyTypes),
                new object[] { },
                new PropertyInfo[] {
                    colAttrType.GetProperty("Name"),
                    colAttrType.GetProperty("Storage"),
                    colAttrType.GetProperty("DbType")
                },
                new object[] {
                    m_CurrentValueColumn,
                    "m_Value",
                    "varchar(500)"
                }
            );
            // The value column is named from m_CurrentValueColumn, is stored in "m_Value", and is
            // not a key.
            valuePropertyBuilder.SetCustomAttribute(customAttrValueBuilder);

            // CreateType completes the type, and it is cached so later instances with the same key
            // reuse it.
            m_BuiltTypes[typeName] = tb.CreateType();
            return m_BuiltTypes[typeName];
        }

        /// <summary>
        /// Emits a private field "m_" + name and a public virtual property whose accessors just
        /// load and store that field.
        /// </summary>
        private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
        {
            // Add the given fields to the properties properly
            FieldBuilder fb = tb.DefineField(
                "m_" + name,
                fieldType,
                FieldAttributes.Private
                );

            PropertyBuilder pb = tb.DefineProperty(name, PropertyAttributes.None, fieldType, null);

            // The setter loads this and the value, stores the value into the field, and returns.
            MethodBuilder mbs = tb.DefineMethod("set_" + name,
                                                MethodAttributes.Public | 
                                                MethodAttributes.HideBySig | MethodAttributes.NewSlot | 
                                                MethodAttributes.SpecialName | MethodAttributes.Virtual,
                                                typeof(void), new Type[] { fieldType });

            ILGenerator ilgs = mbs.GetILGenerator();

            ilgs.Emit(OpCodes.Ldarg_0);
            ilgs.Emit(OpCodes.Ldarg_1);
            ilgs.Emit(OpCodes.Stfld, fb);
            ilgs.Emit(OpCodes.Ret);

            pb.SetSetMethod(mbs);

            // The getter loads this, reads the field and returns it.
            MethodBuilder mbg = tb.DefineMethod("get_" + name,
                                                MethodAttributes.Public | 
                                                MethodAttributes.HideBySig | MethodAttributes.NewSlot | 
                                                MethodAttributes.SpecialName | MethodAttributes.Virtual,
                                                fieldType, new Type[] { });

            ILGenerator ilgg = mbg.GetILGenerator();

            ilgg.Emit(OpCodes.Ldarg_0);
            ilgg.Emit(OpCodes.Ldfld, fb);
            ilgg.Emit(OpCodes.Ret);

            pb.SetGetMethod(mbg);

            // Binds the accessors to IStringCalTable's own; the names must match the interface's
            // get_/set_ methods or GetMethod returns null.
            tb.DefineMethodOverride(mbs, typeof(IStringCalTable).GetMethod("set_" + name));
            tb.DefineMethodOverride(mbg, typeof(IStringCalTable).GetMethod("get_" + name));

            return pb;
        }
    }
}
