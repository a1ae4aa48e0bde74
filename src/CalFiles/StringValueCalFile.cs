/*
 * Keeps a table of integer-indexed strings in a SQL database table whose row type is emitted at
 * run time, one type per table name and value column. Initialize builds that type and closes each
 * private generic worker over it. The public members take m_Lock, call Initialize, then call the
 * closed worker through reflection. A write to an index with no database row goes into
 * m_pendingAdds until AddNewIndexes turns the pending entries into queued inserts, and a read
 * falls back to that dictionary only when the database has no row. Each successful write raises
 * ItemChanged with the index and the new value.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Xml.XPath;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Works on strings only. Row types implement IStringValueCalTable, so the generic workers can
    /// read and write Index and Value without knowing the emitted type.
    /// </summary>
    public class StringValueCalFile : BaseCalFile
    {

        #region Public Events

        public delegate void ItemChangedEventHandler(System.Object sender, StringValueCalFileChangedEventArgs e);

        /// <summary>
        /// Raised once per index that is set, for database rows and pending adds alike, and once
        /// per row by NotifyAll.
        /// </summary>
        public event ItemChangedEventHandler ItemChanged;

        #endregion

        #region Private Members

        /// <summary>
        /// Set from the file name, extension and optional family suffix. It is used in the raw SQL
        /// of both Copy overloads and as the bulk-copy destination.
        /// </summary>
        private string m_InternalTableName = null;
        /// <summary>
        /// These closed generic methods bind the private workers to the emitted row type. They stay
        /// null until the first Initialize.
        /// </summary>
        private MethodInfo m_GetValueGenericMethod = null;
        private MethodInfo m_SetValueGenericMethod = null;
        private MethodInfo m_SetRangeGenericMethod = null;
        private MethodInfo m_GetIndicesGenericMethod = null;
        /// <summary>
        /// Holds values written to indexes that have no database row, at most one per index,
        /// because a repeat write replaces the entry. AddNewIndexes and ClearPendingAdds empty it.
        /// </summary>
        private Dictionary<int, string> m_pendingAdds = null;
        private MethodInfo m_GetEntireTableGenericMethod = null;
        private MethodInfo m_CopyDictionaryGenericMethod = null;

        /// <summary>
        /// Shared by all instances. The dynamic assembly and module are created once, and each
        /// table and value column gets one type in the same module, reused by later instances.
        /// </summary>
        private static AssemblyBuilder m_AssemblyBuilder = null;
        private static ModuleBuilder m_ModuleBuilder = null;
        private static Dictionary<string, Type> m_BuiltTypes = new Dictionary<string, Type>();

        #endregion

        #region Constructor

        /// <summary>
        /// Only the pending-add dictionary is created here. The DataContext and the reflection
        /// handles wait for Initialize, which reads the connection and the file names.
        /// </summary>
        public StringValueCalFile()
        {
            m_pendingAdds = new Dictionary<int, string>();
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Turns the null and false results of GetValue and SetValue into IndexOutOfRangeException.
        /// The setter passes addRow false, so it changes existing or pending indexes but never
        /// creates one. A row whose stored value is null reads the same as a missing index.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public string this[int index]
        {
            get
            {
                string val = GetValue(index);
                if (val == null) throw new IndexOutOfRangeException("Index was not found in the cal file");
                return val;
            }
            set
            {
                if (SetValue(index, value, false) == false)
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public List<int> Indices
        {
            get
            {
                lock (m_Lock)
                {
                    // Returns null instead of throwing when no connection is set, so Initialize is
                    // not reached without one.
                    if (m_DatabaseConnection != null)
                    {
                        Initialize();
                        // Database indices come first, then pending-add indices.
                        return (List<int>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null both for an unknown index and for a row whose stored value is null.
        /// </summary>
        public string GetValue(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                return (string)m_GetValueGenericMethod.Invoke(this, new object[] { index });
            }
        }

        /// <summary>
        /// With addRow true, an unknown index becomes a pending add instead of failing. Returns
        /// false only when the index is neither in the database nor pending and addRow is false. A
        /// database row is changed on its tracked entity only, and nothing in this call path
        /// submits it.
        /// </summary>
        public bool SetValue(int index, string value, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();
                return (bool)m_SetValueGenericMethod.Invoke(this, new object[] { index, value, addRow });
            }
        }

        /// <summary>
        /// values[k] goes to index startIndex + k. endIndex bounds only the database query, while
        /// the pending pass covers values.Length indexes, so if values runs past endIndex, database
        /// rows beyond it are treated as missing. Returns false if any index could not be set, but
        /// the others are still applied.
        /// </summary>
        public bool SetRange(int startIndex, int endIndex, string[] values, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();
                return (bool)m_SetRangeGenericMethod.Invoke(this, new object[] { startIndex, endIndex, values, addRow });
            }
        }

        /// <summary>
        /// Reads committed database rows only; pending adds are not in the result.
        /// </summary>
        public Dictionary<int, string> GetTable()
        {
            lock (m_Lock)
            {
                Initialize();
                return (Dictionary<int, string>)m_GetEntireTableGenericMethod.Invoke(this, new object[] { });
            }
        }

        /// <summary>
        /// Replaces the whole table with the given pairs. Pending adds are dropped first, the
        /// replacement runs through InTransaction, and DoNotify is called after m_Lock is released.
        /// </summary>
        public void CopyFrom(Dictionary<int, string> values)
        {

            lock (m_Lock)
            {
                Initialize();
                // Cleared first, so values queued before the copy are not inserted afterwards by
                // AddNewIndexes.
                ClearPendingAdds();
                InTransaction(() => m_CopyDictionaryGenericMethod.Invoke(this, new object[] { values }));

            }
            DoNotify();
        }


        #endregion

        #region Private File Operation Functions


        /// <summary>
        /// Builds by hand the expression db.GetTable&lt;T&gt;().Where(calFile =&gt;
        /// calFile.Index.Equals(selectIndex)), because T is known only at run time, and compiles it
        /// with CompiledQuery. The delegate is cached in m_compiledGetValueQuery and cast back on
        /// each call. Both Copy overloads set the cache to null.
        /// </summary>
        private System.Func<DataContext, int, IQueryable<T>> GetCompiledQuery<T>() where T : class, IStringValueCalTable
        {
            if (m_compiledGetValueQuery == null)
            {
                var db = System.Linq.Expressions.Expression.Parameter(typeof(DataContext), "db");
                var selectIndex = System.Linq.Expressions.Expression.Parameter(typeof(int), "selectIndex");
                              
                // Matches the exact parameter types to pick the Where overload that takes
                // Expression<Func<T,bool>>, not the one with an element-index parameter. Single
                // throws unless exactly one method matches.
                var whereMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Single(m => m.Name == "Where" && m.IsGenericMethodDefinition && m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(System.Linq.Expressions.Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool))) })).MakeGenericMethod(typeof(T));
                var args = new System.Linq.Expressions.Expression[2];
                // The first Where argument is a call to db.GetTable<T>(), found the same way among
                // DataContext's generic methods.
                args[0] = System.Linq.Expressions.Expression.Call(db, 
                    typeof(DataContext).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Single(m => m.Name == "GetTable" && m.IsGenericMethodDefinition && !m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 0 && m.ReturnType == typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0]) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] {})).MakeGenericMethod(typeof(T))
                );
                
                var calFile = System.Linq.Expressions.Expression.Parameter(typeof(T), "calFile");

                // The predicate is quoted so that Where receives it as an expression tree LINQ to
                // SQL can translate. Index is read through IStringValueCalTable's getter.
                args[1] = System.Linq.Expressions.Expression.Quote(System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(
                    System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Property(calFile, typeof(IStringValueCalTable).GetMethod("get_Index")), typeof(int).GetMethod("Equals", new Type[]{typeof(int)}), selectIndex), calFile));

                // Index is the primary key of the emitted type, so invoking the delegate with
                // (m_dataBase, index) yields at most one row.
                m_compiledGetValueQuery = System.Data.Linq.CompiledQuery.Compile(System.Linq.Expressions.Expression.Lambda<Func<DataContext, int, IQueryable<T>>>(System.Linq.Expressions.Expression.Call(null, whereMethod, args), db, selectIndex));
                return (Func<DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;
            }
            else
            {
                return (Func<DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;
            }
        }

        /// <summary>
        /// Returns the database row's value, else the pending value for the index, else null.
        /// Example: index 7 is absent from the table but was set earlier with addRow true, so its
        /// pending value is returned.
        /// </summary>
        private string GetFileValue<T>(int index) where T : class, IStringValueCalTable
        {

            string returnVal = null; ;

            lock (m_DatabaseConnection)
            {
                //Use the compiled query for getting a specific index
                
                //Need to invoke a lambda expression for the query with my db parameter
                foreach (var row in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    returnVal = row.Value;
                    break;
                }
            }

            // A database row wins over a pending add. A database row holding null also falls
            // through to this check.
            if (returnVal == null && m_pendingAdds.ContainsKey(index))
            {
                returnVal = m_pendingAdds[index];
            }

            return returnVal;
        }

        /// <summary>
        /// Changes a found row in place on the tracked entity; the change stays in m_dataBase until
        /// it is submitted.
        /// </summary>
        private bool SetFileValue<T>(int index, string value, bool addRow) where T : class, IStringValueCalTable, new()
        {

            bool returnVal = false;

            lock (m_DatabaseConnection)
            {
                foreach (var tempRow in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    tempRow.Value = value;
                    returnVal = true;
                    break;
                }
            }

            // ItemChanged is raised after the connection lock is released.
            if (returnVal == true)
            {
                SendItemChanged(index, value);
                return true;
            }

            // An existing pending entry is replaced even when addRow is false, because the index
            // already counts as present.
            if (m_pendingAdds.ContainsKey(index))
            {
                m_pendingAdds.Remove(index);
                m_pendingAdds.Add(index, value);
                SendItemChanged(index, value);
                return true;
            }
            else if (addRow == true)
            {
                // Add cannot hit a duplicate key here, because the ContainsKey branch above takes
                // existing keys.
                m_pendingAdds.Add(index, value);
                SendItemChanged(index, value);
                return true;
            }
            else
                return false;
        }
        private bool SetFileRange<T>(int startIndex, int endIndex, string[] values, bool addRow) where T : class, IStringValueCalTable, new()
        {

            bool success = true;
            // Holds one flag per entry of values, set when a database row took that entry. Unset
            // entries go to the pending pass below.
            bool[] AddedToDb = new bool[values.Length];

            lock (m_DatabaseConnection)
            {
                // Example: with startIndex 10, endIndex 12 and three values, rows 10 and 12 take
                // values[0] and values[2]. AddedToDb[1] stays false for index 11.
                foreach (T tempRow in m_dataBase.GetTable<T>().Where(calFile => calFile.Index >= startIndex && calFile.Index <= endIndex))
                {
                    int temp = tempRow.Index - startIndex;
                    // A row inside the queried range but past the end of values throws. For
                    // example, startIndex 10, endIndex 12, two values and a row at 12. Rows
                    // updated before the throw keep their new values in the DataContext.
                    if (temp >= 0 && temp < values.Length)
                    {
                        tempRow.Value = values[temp];
                        AddedToDb[temp] = true;
                    }
                    else
                        throw new Exception("Selected index not in values array");
                }

                // This pass runs inside the connection lock, so these ItemChanged handlers are
                // raised while the lock is held.
                for (int i = 0; i < AddedToDb.Length; i++)
                {
                    if (AddedToDb[i] == false)
                    {
                        if (m_pendingAdds.ContainsKey(i + startIndex))
                        {
                            m_pendingAdds.Remove(i + startIndex);
                            m_pendingAdds.Add(i + startIndex, values[i]);
                            SendItemChanged(i + startIndex, values[i]);
                        }
                        else if (addRow == true)
                        {
                            m_pendingAdds.Add(i + startIndex, values[i]);
                            SendItemChanged(i + startIndex, values[i]);
                        }
                        else
                            success = false;
                    }
                    else
                        SendItemChanged(i + startIndex, values[i]);
                }
            }
            return success;
        }
        /// <summary>
        /// Creates one emitted-type row per pending add, queues each with InsertOnSubmit, then
        /// empties the dictionary. Nothing reaches the database until the DataContext is submitted.
        /// </summary>
        private void AddNewIndexes<T>() where T : class, IStringValueCalTable, new()
        {

            lock (m_DatabaseConnection)
            {

                Table<T> table = m_dataBase.GetTable<T>();
                foreach (KeyValuePair<int, string> row in m_pendingAdds)
                {
                    T newItem = new T();
                    newItem.Index = row.Key;
                    newItem.Value = row.Value;
                    table.InsertOnSubmit(newItem);
                }
                m_pendingAdds.Clear();

            }

        }
        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        private void Blank<T>() where T : class, IStringValueCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> calTable = m_dataBase.GetTable<T>();
                // ToList materializes every row, so DeleteAllOnSubmit gets tracked entities.
                calTable.DeleteAllOnSubmit(calTable.Select(calFile => calFile).ToList());
            }
        }

        /// <summary>
        /// Empties this table, then streams every row of the same-named table on fromDb into it
        /// with SqlBulkCopy under m_CopyTransaction. Afterwards the DataContext is replaced and the
        /// cached compiled query cleared, so later reads do not use entities cached before the
        /// copy.
        /// </summary>
        private void Copy<T>(SqlConnection fromDb) where T : class, IStringValueCalTable
        {
            lock (m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    Table<T> table = m_dataBase.GetTable<T>();
                    var tableValues = (from calFile in table select calFile).ToList<T>();
                    table.DeleteAllOnSubmit(tableValues);

                    // The deletes are submitted before the bulk copy, so copied rows do not
                    // collide on the Index primary key with old rows.
                    SafeSubmit();

                    lock (m_DatabaseConnection)
                    {
                        using SqlCommand bulkCopyCmd = new SqlCommand("SELECT * FROM " + m_InternalTableName, fromDb);
                        // The source is read by the same table name as the destination, so both
                        // databases must use m_InternalTableName.
                        SqlDataReader myReader = bulkCopyCmd.ExecuteReader();
                        try
                        {
                            using (SqlBulkCopy myBulkCopy = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                            {
                                myBulkCopy.DestinationTableName = m_InternalTableName;
                                // With no column mappings, SqlBulkCopy maps columns by ordinal, so
                                // the source column order must match the destination.
                                myBulkCopy.WriteToServer(myReader);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rethrows a bulk-copy failure with its message only; the reader is
                            // closed in finally either way.
                            throw new Exception("Error in Copy" + Environment.NewLine + ex.Message);
                        }
                        finally
                        {
                            myReader.Close();
                        }
                    }

                    //Clear the DB cache so our select query returns all the new values
                    m_dataBase = new DataContext(m_DatabaseConnection);
                    m_compiledGetValueQuery = null;
                }
            }
        }
        /// <summary>
        /// Deletes all rows with raw SQL, then makes a fresh DataContext so entities cached by the
        /// old one are dropped. Inserts each pair and submits with SafeSubmit. Example: {1:"a",
        /// 2:"b"} leaves exactly rows 1 and 2.
        /// </summary>
        private void Copy<T>(Dictionary<int, string> values) where T : class, IStringValueCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                m_dataBase.ExecuteCommand("DELETE FROM " + m_InternalTableName);
                m_dataBase = new DataContext(m_DatabaseConnection);
                Table<T> table = m_dataBase.GetTable<T>();

                foreach (KeyValuePair<int, string> row in values)
                {
                    T newItem = new T();
                    newItem.Index = row.Key;
                    newItem.Value = row.Value;
                    table.InsertOnSubmit(newItem);
                }
                SafeSubmit();
                m_compiledGetValueQuery = null;
            }
        }
        /// <summary>
        /// Loads the whole table under the connection lock, then raises ItemChanged per row after
        /// releasing it. Pending adds are not included.
        /// </summary>
        private void NotifyAll<T>() where T : class, IStringValueCalTable, new()
        {
            List<T> fullTable;
            var query = from calfile in m_dataBase.GetTable<T>() select calfile;
            lock (m_DatabaseConnection)
            {
                fullTable = query.ToList();
            }

            foreach (var row in fullTable)
            {
                SendItemChanged(row.Index, row.Value);
            }
        }
        /// <summary>
        /// Returns database indices, then pending-add indices in the dictionary's enumeration
        /// order.
        /// </summary>
        private List<int> GetIndices<T>() where T : class, IStringValueCalTable
        {
            List<int> retVal;
            Table<T> table = m_dataBase.GetTable<T>();
            var query = from calFile in table select calFile.Index;
            lock (m_DatabaseConnection)
            {
                retVal = query.ToList<int>();
            }
            // ToList copies the pending pairs before ForEach walks them.
            m_pendingAdds.ToList<KeyValuePair<int, string>>().ForEach(row => retVal.Add(row.Key));
            return retVal;
        }
        private Dictionary<int, string> GetEntireTable<T>() where T : class, IStringValueCalTable
        {
            Table<T> table = m_dataBase.GetTable<T>();
            Dictionary<int, string> dict;
            lock (m_DatabaseConnection)
            {
                var query = from calFile in table select calFile;
                // Index is the primary key, so ToDictionary cannot meet a duplicate key.
                dict = query.ToDictionary(k => k.Index, e => e.Value);
            }
            return dict;
        }

        /// <summary>
        /// Returns the Table&lt;T&gt; as object, because callers outside this generic method cannot
        /// name T.
        /// </summary>
        private object GetInternalTable<T>() where T : class, IStringValueCalTable
        {
            return m_dataBase.GetTable<T>();
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Builds new event args for each call; handlers run synchronously on the caller's thread.
        /// </summary>
        private void SendItemChanged(int index, string value)
        {
            if (ItemChanged != null)
            {
                ItemChanged(this, new StringValueCalFileChangedEventArgs(index, value));
            }
        }

        /// <summary>
        /// Runs its body once per instance, guarded by m_Initialized. The table name and
        /// CurrentValueColumn must be settled before BuildCalTableType, because the emitted mapping
        /// and its cache key both use them.
        /// </summary>
        protected override void Initialize()
        {
            if (m_Initialized == false)
            {
                m_dataBase = new DataContext(m_DatabaseConnection);
                string tableName = m_FileName + m_FileNameExtension;

                // The family suffix "_" + family is appended only when the current family is in
                // the family list.
                if (m_FamilyList != null && m_CurrentFamily != null && m_FamilyList.Contains(m_CurrentFamily))
                {
                    tableName = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
                }

                // An unset value column falls back to DefaultValueColumn, and to "Value" when that
                // is null or empty.
                if (CurrentValueColumn == null)
                {
                    if (DefaultValueColumn == null || DefaultValueColumn.Equals(""))
                        CurrentValueColumn = "Value";
                    else
                        CurrentValueColumn = DefaultValueColumn;
                }

                m_GenCalTableType = BuildCalTableType(tableName);

                // Each lookup finds a private generic worker by name and closes it over the
                // emitted type. The two Copy overloads are told apart by parameter type.
                MethodInfo GetValueTemp = typeof(StringValueCalFile).GetMethod("GetFileValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_GetValueGenericMethod = GetValueTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo SetValueTemp = typeof(StringValueCalFile).GetMethod("SetFileValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_SetValueGenericMethod = SetValueTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo AddNewIndexesTemp = typeof(StringValueCalFile).GetMethod("AddNewIndexes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_AddNewIndexesGenericMethod = AddNewIndexesTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo CopyTemp = typeof(StringValueCalFile).GetMethod("Copy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(SqlConnection) }, null);
                m_CopyGenericMethod = CopyTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo CopyDictionaryTemp = typeof(StringValueCalFile).GetMethod("Copy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Dictionary<int, string>) }, null);
                m_CopyDictionaryGenericMethod = CopyDictionaryTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo NotifyAllTemp = typeof(StringValueCalFile).GetMethod("NotifyAll", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_NotifyAllGenericMethod = NotifyAllTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo GetIndicesFilesTemp = typeof(StringValueCalFile).GetMethod("GetIndices", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_GetIndicesGenericMethod = GetIndicesFilesTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo GetInternalTableTemp = typeof(StringValueCalFile).GetMethod("GetInternalTable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_GetInternalTableGenericMethod = GetInternalTableTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo SetRangeTemp = typeof(StringValueCalFile).GetMethod("SetFileRange", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_SetRangeGenericMethod = SetRangeTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                // GetEntireTable and Blank are looked up with NonPublic only, so they must stay
                // non-public for these lookups to find them.
                MethodInfo GetCompleteTableTemp = typeof(StringValueCalFile).GetMethod("GetEntireTable", BindingFlags.Instance | BindingFlags.NonPublic);
                m_GetEntireTableGenericMethod = GetCompleteTableTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                MethodInfo BlankTemp = typeof(StringValueCalFile).GetMethod("Blank", BindingFlags.Instance | BindingFlags.NonPublic);
                m_BlankGenericMethod = BlankTemp.MakeGenericMethod(new Type[] { m_GenCalTableType });

                m_Initialized = true;
            }
        }

        protected override void ClearPendingAdds()
        {
            m_pendingAdds.Clear();
        }

        protected override bool ValidItemChangedHandler()
        {
            return ItemChanged != null;
        }

        #endregion

        #region Private Static Functions


        /// <summary>
        /// Emits a public class with fields m_Index and m_Value and properties Index and Value that
        /// implement IStringValueCalTable. A TableAttribute names tableName. ColumnAttributes map
        /// Index to a non-null int primary key and Value to m_CurrentValueColumn as varchar(500).
        /// m_InternalTableName is set even when the type comes from the cache.
        /// </summary>
        private Type BuildCalTableType(string tableName)
        {
            //------------------------
            //Beginning Table Creation
            //------------------------
            m_InternalTableName = tableName;

            string asmName = "GenericCalTable";
            AssemblyName aName = new AssemblyName(asmName);

            if (m_AssemblyBuilder == null)
            {
                m_AssemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(aName, AssemblyBuilderAccess.RunAndSave);
                m_ModuleBuilder = m_AssemblyBuilder.DefineDynamicModule(asmName);
            }

            //Create new class, once for each table and value column
            string typeName = tableName + "/" + m_CurrentValueColumn;
            // The cached type is returned here because DefineType rejects a name already defined
            // in the module.
            if (m_BuiltTypes.ContainsKey(typeName))
            {
                return m_BuiltTypes[typeName];
            }
            TypeBuilder typeBuilder = m_ModuleBuilder.DefineType(typeName, TypeAttributes.Public);
            typeBuilder.AddInterfaceImplementation(typeof(IStringValueCalTable));

            PropertyBuilder indexPropertyBuilder = BuildFieldAndProperty(typeBuilder, "Index", typeof(Int32));
            PropertyBuilder valuePropertyBuilder = BuildFieldAndProperty(typeBuilder, "Value", typeof(string));

            //
            //Table Attribute
            //

            PropertyInfo[] tableAttProps = typeof(TableAttribute).GetProperties();

            // The first property that reflection reports for TableAttribute is set to tableName.
            CustomAttributeBuilder tableAttributeBuilder = new CustomAttributeBuilder(
                typeof(TableAttribute).GetConstructor(System.Type.EmptyTypes),
                new Object[0],
                new PropertyInfo[] { tableAttProps[0] },
                new Object[] { tableName });

            typeBuilder.SetCustomAttribute(tableAttributeBuilder);

            //
            //Indices
            //

            Type ColumnType = typeof(ColumnAttribute);
            // Storage names the backing field, so LINQ to SQL reads and writes m_Index directly
            // rather than through the property.
            CustomAttributeBuilder indexAttributeBuilder = new CustomAttributeBuilder(
            ColumnType.GetConstructor(System.Type.EmptyTypes),
            new Object[0],
            new PropertyInfo[] { ColumnType.GetProperty("Storage"), ColumnType.GetProperty("DbType"), ColumnType.GetProperty("IsPrimaryKey") },
            new Object[] { "m_Index", "Int NOT NULL", true });

            indexPropertyBuilder.SetCustomAttribute(indexAttributeBuilder);

            // Name maps the Value property to the chosen column, so one table can yield several
            // types, each reading a different column.
            CustomAttributeBuilder valueAttributeBuilder = new CustomAttributeBuilder(
                ColumnType.GetConstructor(System.Type.EmptyTypes),
                new Object[0],
                new PropertyInfo[] { ColumnType.GetProperty("Name"), ColumnType.GetProperty("Storage"), ColumnType.GetProperty("DbType") },
                new Object[] { m_CurrentValueColumn, "m_Value", "varchar(500)" });

            valuePropertyBuilder.SetCustomAttribute(valueAttributeBuilder);

            // Only the finished Type from CreateType is cached.
            m_BuiltTypes[typeName] = typeBuilder.CreateType();
            return m_BuiltTypes[typeName];
        }
        /// <summary>
        /// Emits a private field m_&lt;name&gt; plus get_ and set_ accessors that only load or
        /// store it. DefineMethodOverride binds each accessor to the matching IStringValueCalTable
        /// accessor, so name must match a property of that interface.
        /// </summary>
        private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
        {
            FieldBuilder fb = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);
            PropertyBuilder pb = tb.DefineProperty(name, System.Reflection.PropertyAttributes.None, fieldType, null);
            // Virtual is required for the accessor to implement the interface method.
            MethodBuilder setMtd = tb.DefineMethod("set_" + name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName, typeof(void), new Type[] { fieldType });
            ILGenerator setMtdGen = setMtd.GetILGenerator();
            setMtdGen.Emit(OpCodes.Ldarg_0);
            setMtdGen.Emit(OpCodes.Ldarg_1);
            setMtdGen.Emit(OpCodes.Stfld, fb);
            setMtdGen.Emit(OpCodes.Ret);
            pb.SetSetMethod(setMtd);
            tb.DefineMethodOverride(setMtd, typeof(IStringValueCalTable).GetMethod("set_" + name));

            MethodBuilder getMtd = tb.DefineMethod("get_" + name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName, fieldType, new Type[] { });
            ILGenerator getMtdGen = getMtd.GetILGenerator();
            getMtdGen.Emit(OpCodes.Ldarg_0);
            getMtdGen.Emit(OpCodes.Ldfld, fb);
            getMtdGen.Emit(OpCodes.Ret);
            pb.SetGetMethod(getMtd);
            tb.DefineMethodOverride(getMtd, typeof(IStringValueCalTable).GetMethod("get_" + name));
            return pb;
        }

        #endregion
    }

    

}
