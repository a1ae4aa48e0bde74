using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;


namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// This class is used to provide the indexer for
    /// cal tables that have the indices as integers and
    /// values as integers; such as Step Gain and 
    /// IF Step Atten.
    /// The class provides the necessary structure to
    /// setup a dynamicly created type for the class
    /// to interact with.
    /// </summary>
    public class IntegerCalFile : BaseCalFile
    {
        #region Delegates
        /// <summary>
        /// Listeners receive one call per changed index, carrying that index and its new value.
        /// </summary>
        public delegate void ItemChangedEventHandler(object sender,IntegerCalFileChangedEventArgs e);
        #endregion

        #region Constants
        /// <summary>
        /// Sentinel meaning "no such index"; a row or pending add that really stores -9999 reads
        /// back as missing, so the indexer throws for it.
        /// </summary>
        public const int InvalidInteger = -9999;
        #endregion

        #region Fields
        /// <summary>
        /// The name of the database table backing this cal file.
        /// </summary>
        private string m_InternalTableName;
        /// <summary>
        /// The reflected method for 
        /// int GetFileValue(int index)
        /// </summary>
        private MethodInfo m_GetValueGenericMethod;

        /// <summary>
        /// The reflected method for 
        /// bool SetFileValue(int index,int value,bool addRow)
        /// </summary>
        private MethodInfo m_SetValueGenericMethod;
        /// <summary>
        /// The reflected method for bool SetFileRange(int startIndex,int endIndex,int[] values,bool
        /// addRow).
        /// </summary>
        private MethodInfo m_SetRangeGenericMethod;

        /// <summary>
        /// The reflected method for 
        /// List{int} GetIndices()
        /// </summary>
        private MethodInfo m_GetIndicesGenericMethod;
        /// <summary>
        /// The reflected method for 
        /// Dictionary{int,int} GetEntireTable()
        /// </summary>
        private MethodInfo m_GetEntireTableGenericMethod;

        /// <summary>
        /// Reflected method for 
        /// Copy(Dictionary{int,int} values)
        /// </summary>
        private MethodInfo m_CopyDictionaryGenericMethod;

        /// <summary>
        /// These are ones that are not in the cal file yet, but the user has called 
        /// setValue on, as they may not exist
        /// </summary>
        private Dictionary<int,int> m_pendingAdds;
        #endregion
        /// <summary>
        /// Raised once for each index touched by SetValue and SetRange, and never while m_Lock is
        /// held by CopyFrom.
        /// </summary>
        public event ItemChangedEventHandler ItemChanged;

        #region Construction/Destruction
        /// <summary>
        /// Constructor.
        /// </summary>
        public IntegerCalFile()
            : base()
        {

            // Pending adds live only in memory until AddNewIndexes moves them into the DataContext
            // as inserts.
            m_pendingAdds = new Dictionary<int, int>();
        }
        /// <summary>
        /// Shared by every instance so that all generated row types go into one dynamic module; the
        /// null check in BuildCalTableType creates it once.
        /// </summary>
        static private AssemblyBuilder m_AssemblyBuilder;
        static private ModuleBuilder m_ModuleBuilder;
        static private Dictionary<string, Type> m_BuiltTypes = new Dictionary<string, Type>();
        #endregion

        /// <summary>
        /// The indexer, according to the SPOT implementation, 
        /// this protoype must not be changed. More to the point,
        /// this is the method that, if the index is bad, 
        /// it throws the exception for the caller to catch.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public int this[int index]
        {
            get
            {
                // GetValue returns InvalidInteger both for an absent index and for a stored -9999,
                // so both cases throw here.
                int value = GetValue(index);
                if (value == InvalidInteger)
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
                return value;
            }
            set
            {
                // addRow is false, so assignment never stages a new row; an index that is neither
                // in the table nor pending throws.
                if (!SetValue(index, value, false))
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
            }
        }
        /// <summary>
        /// A read only property that returns the indices from
        /// the file and any pending values that have not been
        /// written into the file yet.
        /// </summary>
        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        public List<int> Indices
        {
            get
            {
                lock (m_Lock)
                {
                    // Without a connection Initialize cannot build the DataContext, so the getter
                    // returns null and does not throw.
                    if (m_DatabaseConnection != null)
                    {
                        Initialize();
                        // The result lists table indices followed by pending adds; nothing is
                        // sorted.
                        return (List<int>)m_GetIndicesGenericMethod.Invoke(this, new Object[] { });
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Retrieve the value for index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public int GetValue(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                // The reflected call runs the generic method closed over the row type emitted for
                // this table.
                return (int)m_GetValueGenericMethod.Invoke(this, new Object[] { index });
            }
        }
        /// <summary>
        /// Set a cal file value (does not commit the table)
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <param name="addRow"></param>
        /// <returns></returns>
        public bool SetValue(int index, int value, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();
                // Listeners are notified from inside m_Lock, so a handler that calls back into
                // this object on another thread will block.
                return (bool)m_SetValueGenericMethod.Invoke(this, new Object[] { index, value, addRow });
            }
        }

        /// <summary>
        /// Set a cal file range value (does not commit the table)
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <param name="values"></param>
        /// <param name="addRow"></param>
        /// <returns></returns>
        public bool SetRange(int startIndex, int endIndex, int[] values, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();
                // values[i] belongs to index startIndex + i, so values.Length sets how many
                // indices are written, whatever endIndex is.
                return (bool)m_SetRangeGenericMethod.Invoke(this, new Object[] { startIndex, endIndex, values, addRow });
            }
        }

        /// <summary>
        /// Returns the entire table encapsulated in a dictionary.
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, int> GetTable()
        {
            lock (m_Lock)
            {
                Initialize();
                return (Dictionary<int,int>)m_GetEntireTableGenericMethod.Invoke(this, new Object[] { });
            }
        }

        /// <summary>
        /// Completely replaces the present table with the input table.
        /// This does write the table to the source database.
        /// </summary>
        /// <param name="values"></param>
        public void CopyFrom(Dictionary<int, int> values)
        {
            lock (m_Lock)
            {
                Initialize();
                // Staged rows are dropped first so they cannot reappear after the table has been
                // replaced.
                ClearPendingAdds();
                InTransaction(() => m_CopyDictionaryGenericMethod.Invoke(this, new Object[] { values }));
            }
            // Notification happens outside m_Lock, and it carries no arguments.
            DoNotify();
        }

        /// <summary>
        /// called through reflection to set up the Linq object.
        /// </summary>
        protected override void Initialize()
        {
            // Runs once per instance; table name, value column and row type are fixed by the first
            // call.
            if (!m_Initialized)
            {
                m_dataBase = new DataContext(m_DatabaseConnection);
                string tableName = m_FileName + m_FileNameExtension;
                // see if a family member needs a different table
                if (m_FamilyList != null && m_CurrentFamily != null
                    && m_FamilyList.Contains(m_CurrentFamily))
                {
                    // Example: file "Gain", extension ".x", family "B" gives table "Gain.x_B".
                    tableName = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
                }
                // An explicit CurrentValueColumn wins; otherwise the default column is used, and
                // "Value" is used when there is no default or it is empty.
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
                // A table and value column built before in this process reuse their type.
                m_GenCalTableType = BuildCalTableType(tableName);
                MethodInfo method = typeof(IntegerCalFile).
                    GetMethod("GetFileValue",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                m_GetValueGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("SetFileValue",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                m_SetValueGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("AddNewIndexes",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                m_AddNewIndexesGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("Blank",
                              BindingFlags.NonPublic | BindingFlags.Instance);
                m_BlankGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                // Copy is overloaded, so the parameter type list chooses between the SqlConnection
                // and the Dictionary version.
                method = typeof(IntegerCalFile).
                    GetMethod("Copy",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                              null, new Type[] { typeof(SqlConnection) }, null);
                m_CopyGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("Copy",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                    null, new Type[] { typeof(Dictionary<int, int>) }, null);
                m_CopyDictionaryGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("NotifyAll",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                m_NotifyAllGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("GetIndices",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                m_GetIndicesGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("GetInternalTable",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                m_GetInternalTableGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                method = typeof(IntegerCalFile).
                    GetMethod("SetFileRange",
                              BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                m_SetRangeGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });

                // GetEntireTable is private, and NonPublic|Instance is enough to find it.
                method = typeof(IntegerCalFile).
                    GetMethod("GetEntireTable",
                              BindingFlags.NonPublic | BindingFlags.Instance);
                m_GetEntireTableGenericMethod = method.MakeGenericMethod(new Type[] { m_GenCalTableType });


                // Set last, so a failure in any lookup above leaves the object uninitialized and
                // the next call tries again.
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


        /// <summary>
        /// This is the generic version of the method that instantiates
        /// the Linq "database" Calfile pattern
        /// In this case, however, we want to limit the returns to a 
        /// specific index.
        /// Note: this implementation was used to conform to a style
        /// in use in this project with the query being compiled for performance.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private Func<DataContext, int, IQueryable<T>> GetCompiledQuery<T>() where T : class, IIntegerCalTable
        {
            Func<DataContext, int, IQueryable<T>> f;
            // The compiled query is cached untyped and cast back, which is valid only while T
            // stays the one row type built in Initialize; both Copy overloads clear it.
            if (m_compiledGetValueQuery == null)
            {
                ParameterExpression dbParam = Expression.Parameter(typeof(DataContext), "db");
                ParameterExpression selectIndexParam = Expression.Parameter(typeof(int), "selectIndex");
                // Picks Queryable.Where(IQueryable<T>, Expression<Func<T,bool>>) and skips the
                // overload whose predicate also takes an index.
                MethodInfo whereMethod =
                     typeof(Queryable).GetMethods(BindingFlags.Static | BindingFlags.Public |
                                                  BindingFlags.DeclaredOnly).
                     Single(m =>
                          (((m.Name == "Where") && m.IsGenericMethodDefinition) && (m.IsStatic == true)) &&
                          (((m.GetGenericArguments().Length == 1) && (m.GetParameters().Length == 2)) &&
                           ((m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])) &&
                            m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[]
            { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), 
                typeof(Expression<>).MakeGenericType(
                typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))})))).
                     MakeGenericMethod(typeof(T));
                // DataContext.GetTable<T>() with no arguments, as opposed to the non-generic
                // GetTable(Type).
                MethodInfo getTableMethod =
                     typeof(DataContext).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).
                     Single(m =>
                          (((m.Name == "GetTable") && m.IsGenericMethodDefinition) && (m.IsStatic == false)) &&
                          (((m.GetGenericArguments().Length == 1) && (m.GetParameters().Length == 0)) &&
                           ((m.ReturnType ==
            typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0])) &&
                            m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { }))));
                ParameterExpression rowParam = Expression.Parameter(typeof(T), "calFile");

                // the different linq fragments to assemble.
                Expression[] args = {
                            Expression.Call(dbParam,getTableMethod.MakeGenericMethod(typeof(T))),
                            Expression.Quote(Expression.Lambda<Func<T,bool>>(
                                Expression.Call(Expression.Property(
                                rowParam, typeof(IIntegerCalTable).GetMethod("get_Index", new Type[]{})),
                                typeof(int).GetMethod("Equals",new Type[]{typeof(int)}),new Expression[]{selectIndexParam}), 
                                new ParameterExpression[] { rowParam }))

                                };
                // now assemble them into the query "code"
                f = CompiledQuery.Compile<DataContext, int, IQueryable<T>>(Expression.Lambda<Func<DataContext, int, IQueryable<T>>>(Expression.Call(null, whereMethod, args), new ParameterExpression[] { dbParam, selectIndexParam }));
                m_compiledGetValueQuery = f;
            }
            else
            {
                f = (Func<DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;
            }
            return f;
        }

        /// <summary>
        /// This is the method that Linq needs for compilation
        /// using a closed generic type parameter
        /// </summary>
        /// <typeparam name="T">A valid DBCaltabe string/value or, string/String</typeparam>
        private int GetFileValue<T>(int index) where T : class, IIntegerCalTable
        {
            // If no row matches, the sentinel is kept and the pending adds are checked next.
            int retVal = InvalidInteger;
            lock (m_DatabaseConnection)
            {
                // Index is the primary key, so only the first match is used.
                foreach (T calFileRow in GetCompiledQuery<T>()(m_dataBase, index))
                {
                    retVal = calFileRow.Value;
                    break;
                }
            }
            if (retVal == InvalidInteger)
            {
                // The database takes precedence; a pending add is read only when no stored row
                // exists.
                if (m_pendingAdds.ContainsKey(index))
                {
                    retVal = m_pendingAdds[index];
                }
            }

            return retVal;
        }
        /// <summary>
        /// This is a generic method that is used to set the value
        /// of a row in a given data table 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <param name="addRow"></param>
        /// <returns></returns>
        private bool SetFileValue<T>(int index, int value, bool addRow)
            where T : class, IIntegerCalTable, new()
        {
            bool found = false;
            lock (m_DatabaseConnection)
            {
                foreach (T calFileRow in GetCompiledQuery<T>()(m_dataBase, index))
                {
                    // This changes the tracked entity only; nothing is written until the
                    // DataContext is submitted.
                    calFileRow.Value = value;
                    found = true;
                    break;
                }
            }
            if (found)
            {
                SendItemChanged(index, value);
                return true;
            }
            else
            {
                // An index that is already pending is overwritten whatever addRow says.
                if (m_pendingAdds.ContainsKey(index))
                {
                    m_pendingAdds.Remove(index);
                    m_pendingAdds.Add(index, value);
                    SendItemChanged(index, value);
                    return true;
                }
                else
                {
                    // With addRow false, an index that is unknown leaves everything unchanged and
                    // returns false.
                    if (addRow)
                    {
                        m_pendingAdds.Add(index, value);
                        SendItemChanged(index, value);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// It sets a range of values
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <param name="values"></param>
        /// <param name="addRow"></param>
        /// <returns></returns>
        private bool SetFileRange<T>(int startIndex, int endIndex, int[] values, bool addRow)
            where T : class, IIntegerCalTable, new()
        {
            bool retVal = true;
            // processed[i] records whether index startIndex + i matched an existing row.
            bool[] processed = new bool[values.Length];
            // Stored rows are matched up to endIndex or the last value's index, whichever is later,
            // so a value past endIndex updates its row instead of queuing it again.
            int lastIndex = Math.Max(endIndex, startIndex + values.Length - 1);
            lock (m_DatabaseConnection)
            {
                foreach (T calFileRow in m_dataBase.GetTable<T>().Where(calFile =>
                    (calFile.Index >= startIndex && calFile.Index <= lastIndex)))
                {
                    // Example: startIndex 10 and row index 12 give offset 2, so values[2] is used.
                    int index = calFileRow.Index - startIndex;
                    if (index >= 0 && index < values.Length)
                    {
                        calFileRow.Value = values[index];
                        processed[index] = true;
                    }
                    else
                    {
                        // Reached when the table holds an index in range but values is shorter
                        // than endIndex - startIndex + 1; rows already changed stay changed.
                        throw new Exception("Selected index not in values array");
                    }
                }
                // Listeners hear about database rows only after the whole query has run, and in
                // index order alongside pending rows.
                for (int index = 0; index < processed.Length; index++)
                {
                    if (!processed[index])
                    {
                        if (m_pendingAdds.ContainsKey(index + startIndex))
                        {
                            m_pendingAdds.Remove(index + startIndex);
                            m_pendingAdds.Add(index + startIndex, values[index]);
                            SendItemChanged(index + startIndex, values[index]);
                        }
                        else if (addRow)
                        {
                            m_pendingAdds.Add(index + startIndex, values[index]);
                            SendItemChanged(index + startIndex, values[index]);
                        }
                        else
                        {
                            // A missing index without addRow fails this index only; the loop
                            // continues and other indices are still staged.
                            retVal = false;
                        }
                    }
                    else
                    {
                        SendItemChanged(index + startIndex, values[index]);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// For booting values that are pending writing into the file
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private void AddNewIndexes<T>()
            where T : class, IIntegerCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> calFileTable = m_dataBase.GetTable<T>();
                // Inserts are queued, not submitted; the caller has to submit the DataContext for
                // them to be saved.
                foreach (KeyValuePair<int, int> pair in m_pendingAdds)
                {
                    T calFileRow = new T();
                    calFileRow.Index = pair.Key;
                    calFileRow.Value = pair.Value;
                    calFileTable.InsertOnSubmit(calFileRow);
                }
                // Cleared straight after queuing, so a submit that fails later loses the staged
                // values from memory.
                m_pendingAdds.Clear();
            }
        }
        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private void Blank<T>() where T : class, IIntegerCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> calFileTable = m_dataBase.GetTable<T>();
                calFileTable.DeleteAllOnSubmit(calFileTable.Select(calFile => calFile).ToList());
            }
        }

        /// <summary>
        /// This version of the method, used through reflection
        /// allows a target Linq data class to be used.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fromDb"></param>
        private void Copy<T>(SqlConnection fromDb) where T : class, IIntegerCalTable
        {
            lock (m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    Table<T> toCalFileTable = m_dataBase.GetTable<T>();
                    // The rows are materialized so DeleteAllOnSubmit gets a fixed set while
                    // deletion is tracked.
                    IEnumerable<T> fromCalFileTable =
                        toCalFileTable.Select(calFile => calFile).ToList();
                    toCalFileTable.DeleteAllOnSubmit<T>(fromCalFileTable);

                    // The old rows must be deleted before the bulk load, or the primary key on
                    // Index would clash.
                    SafeSubmit();

                    // The source must contain a table with the same name, and its columns are
                    // copied by position.
                    SqlCommand cmd = new SqlCommand(
                        string.Format("SELECT * FROM {0}", m_InternalTableName), fromDb);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    using (SqlBulkCopy bulkLoader = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                    {
                        try
                        {
                            bulkLoader.DestinationTableName = m_InternalTableName;
                            bulkLoader.WriteToServer(rdr);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Error in Copy" + Environment.NewLine + ex.Message);
                        }
                        finally
                        {
                            rdr.Close();
                        }
                    }
                    // The bulk load bypasses the DataContext, so a new context and query are
                    // needed so that stale cached rows are not read.
                    m_dataBase = new DataContext(m_DatabaseConnection);
                    m_compiledGetValueQuery = null;
                }
            }
        }

        /// <summary>
        /// This version of the method, used through reflection
        /// allows a target Linq data class to be used.
        /// This copies directly from the Dictionary values
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="values"></param>
        private void Copy<T>(Dictionary<int, int> values) where T : class, IIntegerCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                // Pending adds are not written here; CopyFrom clears them before calling this.
                m_dataBase.ExecuteCommand("DELETE FROM " + m_InternalTableName);
                // restart the database so it gets a fresh look at the schema
                // tnere is serious behind-the-scenes side-effect that Linq uses to build the
                // actual SqlCommand objects and a SqlBulkCopy has no
                // effect on that data structure.
                m_dataBase = new DataContext(m_DatabaseConnection);
                Table<T> toCalFileTable = m_dataBase.GetTable<T>();
                foreach (KeyValuePair<int, int> pair in values)
                {
                    T calFileRow = new T();
                    calFileRow.Index = pair.Key;
                    calFileRow.Value = pair.Value;
                    toCalFileTable.InsertOnSubmit(calFileRow);
                }

                // Delete and inserts are not in one transaction, so a failed submit can leave the
                // table empty.
                SafeSubmit();
                m_compiledGetValueQuery = null;
            }
        }


        /// <summary>
        /// This sends a notification to the "user" that each item in the file has changed
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private void NotifyAll<T>() where T : class, IIntegerCalTable, new()
        {
            List<T> items;
            // The query is only defined here; it runs in ToList under the connection lock.
            IQueryable<T> calFileTable = m_dataBase.GetTable<T>().
                Select(calfile => calfile);
            lock (m_DatabaseConnection)
            {
                items = calFileTable.ToList();
            }
            // Handlers run outside the connection lock, so they may query the database themselves.
            foreach (T iItem in items)
            {
                SendItemChanged(iItem.Index, iItem.Value);
            }
        }

        /// <summary>
        /// This method is through reflection and creates a generic 
        /// List provided by filtering the indices of the 2 column (Index/Value) table
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private List<int> GetIndices<T>() where T : class, IIntegerCalTable
        {
            List<int> retVal;
            Table<T> indexColumnTable = m_dataBase.GetTable<T>();
            lock (m_DatabaseConnection)
            {
                retVal = indexColumnTable.
                Select(calFile => calFile.Index).ToList();
            }
            // A pending index is never also in the table, because SetFileValue stages only indices
            // it did not find.
            m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));
            return retVal;
        }

        /// <summary>
        /// This method is through reflection and creates a generic 
        /// Dictionary provided by returning (Index/Value) table
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private Dictionary<int, int> GetEntireTable<T>() where T : class, IIntegerCalTable
        {
            Table<T> allColums = m_dataBase.GetTable<T>();
            Dictionary<int, int> retVal;
            lock (m_DatabaseConnection)
            {
                // ToDictionary throws on duplicate Index values; pending adds are not included.
                retVal = allColums.Select(calFile => calFile).
                    ToDictionary(k => k.Index, e => e.Value);
            }

            return retVal;
        }
        private Object GetInternalTable<T>() where T : class, IIntegerCalTable
        {
            return m_dataBase.GetTable<T>();
        }


        #region Support
        #region Callbacks
        /// <summary>
        /// The handler is read again for the invoke, so a handler removed at the same moment on
        /// another thread can cause a null call.
        /// </summary>
        private void SendItemChanged(int index, int value)
        {
            if (ItemChanged != null)
            {
                ItemChanged(this, new IntegerCalFileChangedEventArgs(index, value));
            }
        }
        #endregion
        #region dynamic typing
        /// <summary>
        /// Generates the type using the System.Reflection.Emit API;
        /// note that the order in which the Table attribute and Column
        /// attributes must be the order in which the class properties
        /// are defined. This is critical and will cause a runtime
        /// error (in CreateType), even though it compiles just
        /// fine.
        /// </summary>
        /// <returns></returns>
        private Type BuildCalTableType(string tableName)
        {
            m_InternalTableName = tableName;

            string dynamicAssemblyName = "GenericCalTable";
            AssemblyName assemblyName = new AssemblyName(dynamicAssemblyName);
            if (m_AssemblyBuilder == null)
            {
                m_AssemblyBuilder =
                    AppDomain.CurrentDomain.DefineDynamicAssembly(
                    assemblyName, AssemblyBuilderAccess.RunAndSave);
                m_ModuleBuilder =
                    m_AssemblyBuilder.DefineDynamicModule(
                    dynamicAssemblyName);
            }
            // A name already defined in the module makes DefineType throw, so a table and value
            // column built before reuse their type.
            string typeName = tableName + "/" + m_CurrentValueColumn;
            if (m_BuiltTypes.ContainsKey(typeName))
            {
                return m_BuiltTypes[typeName];
            }
            TypeBuilder tb = m_ModuleBuilder.DefineType(typeName, TypeAttributes.Public);
            tb.AddInterfaceImplementation(typeof(IIntegerCalTable));
            Type intType = typeof(int);
            PropertyBuilder indexBuilder = BuildFieldAndProperty(tb, "Index", intType);
            PropertyBuilder valueBuilder = BuildFieldAndProperty(tb, "Value", intType);
            // Only element [0] of the reflected property list is set to the table name; this
            // relies on the order GetProperties returns.
            PropertyInfo[] tableAttributePropertys = typeof(System.Data.Linq.Mapping.TableAttribute).GetProperties();
            CustomAttributeBuilder tableAttributeBuilder =
                new CustomAttributeBuilder(typeof(System.Data.Linq.Mapping.TableAttribute).GetConstructor(Type.EmptyTypes), new object[] { },
                new PropertyInfo[] { tableAttributePropertys[0] }, new object[] { tableName });
            //Annotate the dynamic class with the table name.
            tb.SetCustomAttribute(tableAttributeBuilder);

            // Order of the attributes is crucial to generating the dynamic type. Even though you think
            // tha attributes are sorted in the signature fragment data structure, they are
            // not, they are resorted by the CreateType method. The attributes on class and type must be
            // provided in the order that the properties are defined.
            Type columnAttribute = typeof(System.Data.Linq.Mapping.ColumnAttribute);
            // Index is the primary key, and its column name is taken from the property name
            // "Index".
            CustomAttributeBuilder indexColumnAttrBldr =
                new CustomAttributeBuilder(columnAttribute.GetConstructor(Type.EmptyTypes), new object[] { },
                new PropertyInfo[] { columnAttribute.GetProperty("Storage"),
                                     columnAttribute.GetProperty("DbType"), 
                                     columnAttribute.GetProperty("IsPrimaryKey") },
                                     new object[] { "m_Index", "Int NOT NULL", true }
            );
            indexBuilder.SetCustomAttribute(indexColumnAttrBldr);

            // The value column is mapped by name, so a table whose value column is not called
            // "Value" can still be used.
            CustomAttributeBuilder valueColumnAttrBldr =
                new CustomAttributeBuilder(columnAttribute.GetConstructor(Type.EmptyTypes), new object[] { },
                new PropertyInfo[] { 
                    columnAttribute.GetProperty("Name"),
                    columnAttribute.GetProperty("Storage"),
                    columnAttribute.GetProperty("DbType")},
                    new object[] { m_CurrentValueColumn, "m_Value", "Int NOT NULL" }
            );
            valueBuilder.SetCustomAttribute(valueColumnAttrBldr);

            // Attributes must be attached in the same order the properties were defined, or
            // CreateType fails at run time.
            m_BuiltTypes[typeName] = tb.CreateType();
            return m_BuiltTypes[typeName];
        }
        /// <summary>
        /// Creates the property using a Field that has "m_" prepended; e.g. "m_x"
        /// NOTE: because of the way reflection interacts with the dynamic
        /// type builder instance, the methods must be implemented as interfaces
        /// AND the method MUST have one of the following attributes: Public, NewSlot and Virtual
        /// </summary>
        /// <param name="tb"></param>
        /// <param name="name"></param>
        /// <param name="fieldType"></param>
        /// <returns></returns>
        private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, System.Type fieldType)
        {
            // The field name must match the Storage value in the column attributes ("m_Index",
            // "m_Value") so LINQ to SQL can write straight to the field.
            FieldBuilder fb = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);

            PropertyBuilder pb = tb.DefineProperty(name, System.Reflection.PropertyAttributes.None, fieldType, null);

            // Virtual and NewSlot are needed so DefineMethodOverride can bind the accessor to
            // IIntegerCalTable.
            MethodBuilder mbSetValueAccessor = tb.DefineMethod("set_" + name,
            MethodAttributes.HideBySig |
            MethodAttributes.Virtual |
            MethodAttributes.SpecialName |
            MethodAttributes.NewSlot |
            MethodAttributes.Public, typeof(void), new Type[] { fieldType });

            ILGenerator ilSetter = mbSetValueAccessor.GetILGenerator();

            ilSetter.Emit(OpCodes.Ldarg_0);
            ilSetter.Emit(OpCodes.Ldarg_1);
            ilSetter.Emit(OpCodes.Stfld, fb);
            ilSetter.Emit(OpCodes.Ret);

            pb.SetSetMethod(mbSetValueAccessor);
            // Without this mapping CreateType would reject the type for leaving the interface
            // member unimplemented.
            tb.DefineMethodOverride(mbSetValueAccessor, typeof(IIntegerCalTable).GetMethod("set_" + name));

            MethodBuilder mbGetValueAccessor = tb.DefineMethod("get_" + name,
                MethodAttributes.HideBySig |
                MethodAttributes.Virtual |
                MethodAttributes.SpecialName |
                MethodAttributes.NewSlot |
                MethodAttributes.Public, fieldType, new Type[] { });

            ILGenerator ilGetter = mbGetValueAccessor.GetILGenerator();

            ilGetter.Emit(OpCodes.Ldarg_0);
            ilGetter.Emit(OpCodes.Ldfld, fb);
            ilGetter.Emit(OpCodes.Ret);

            pb.SetGetMethod(mbGetValueAccessor);
            tb.DefineMethodOverride(mbGetValueAccessor, typeof(IIntegerCalTable).GetMethod("get_" + name));

            return pb;
        }
        #endregion
        #endregion
    }
}
