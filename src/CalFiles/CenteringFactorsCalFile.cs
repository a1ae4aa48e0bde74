/*
 * Stores centering calibration rows, keyed by integer index, in a SQL Server table accessed
 * through LINQ to SQL. The table's entity type is generated at runtime, so the table name can
 * depend on the file name, extension and current family. Initialize builds that type once and
 * closes the private generic workers over it, caching their MethodInfos. The public members call
 * Initialize under m_Lock and then dispatch through reflection. Reads use a compiled lookup by
 * index; writes either update tracked entities or go into an in-memory pending-add dictionary,
 * which AddNewIndexes later turns into inserts, and ItemChanged reports each successful write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Data;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Reflection;
using System.Reflection.Emit;
using System.Data.Linq.Mapping;
using Agilent.SAPhysics.AlignData;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Holds the column schema, the runtime-built row type and the rows added but not yet inserted.
    /// All database-facing work goes through the generic workers closed over that type.
    /// </summary>
    public class CenteringFactorsCalFile : BaseCalFile
    {
        #region Internal Variables
        /// <summary>
        /// Name of the SQL table the generated type maps to. It is set by Initialize and
        /// BuildCalTableType, and Copy uses it both as the bulk-copy destination and as the source
        /// SELECT target.
        /// </summary>
        private string m_InternalTableName;
        /// <summary>
        /// Rows accepted by SetRow with addRow true for indices the table lacks, keyed by index.
        /// GetRow and Indices see them before they exist in the database, until AddNewIndexes
        /// queues them as inserts or ClearPendingAdds drops them.
        /// </summary>
        private Dictionary<int, CalRow> m_pendingAdds;
        /// <summary>
        /// Maps each non-key column name to its CLR type. BuildCalTableType makes one property and
        /// one Column attribute per entry, so each name must match both a database column and a
        /// property of ICenteringFactorsCalTable.
        /// </summary>
        private Dictionary<string, Type> m_TableColumns;
        
        /// <summary>
        /// GetFileRow, SetFileRow and GetIndices closed over the generated type; these stay null
        /// until Initialize runs.
        /// </summary>
        private MethodInfo m_GetRowGenericMethod;
        
        private MethodInfo m_SetRowGenericMethod;
        
        private MethodInfo m_GetIndicesGenericMethod;
        #endregion
        #region Constructor
        public CenteringFactorsCalFile()
            : base()
        { 
            m_pendingAdds = new Dictionary<int, CalRow>();
            m_TableColumns = new Dictionary<string, Type>();

            // In BuildCalTableType, double becomes Float NOT NULL and string becomes varchar(500)
            // NOT NULL.
            m_TableColumns.Add("RBW", typeof(double));
            m_TableColumns.Add("VBW", typeof(double));
            m_TableColumns.Add("P1", typeof(double));
            m_TableColumns.Add("P2", typeof(double));
            m_TableColumns.Add("P3", typeof(double));
            m_TableColumns.Add("Detector", typeof(string));
            m_TableColumns.Add("MinErr6db", typeof(double));
            m_TableColumns.Add("MaxErr6db", typeof(double));
            m_TableColumns.Add("Tune2DacDelta", typeof(double));
        }
        #endregion

        #region Public Methods and Properties
        /// <summary>
        /// <summary xml:lang=\"en\">
        /// Gets or sets the centering factors row at the specified index in the cal file.
        /// </summary>
        /// </summary>
        /// <param name="index">Index of the cal factors</param>
        /// <returns>Centering data stored in the cal file at the specifed index</returns>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public CalRow this[Int32 index] //index represents the primary key
        {
            get
            {
                // GetRow never throws for a missing index; it is the indexer that turns RowFound
                // false into an exception.
                CalRow retRow = GetRow(index);
                if (!retRow.RowFound)
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
                return retRow;
            }
            set
            {
                // addRow is false, so assignment only updates an index already in the table or
                // among the pending adds; adding a new index needs SetRow(index, row, true).
                if (!SetRow(index, value, false))
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
            }
        }
        /// <summary>
        /// <summary xml:lang=\"en\">Retrieves a list of the indices (primary keys) in the file. 
        /// For example, if the index values for the file are between 0 and 2,
        /// then the list will consist of [0,1,2].  
        /// The index values are not necessarily sequential. </summary>
        /// </summary>
        /// <returns>A list of all indices in the file and any pending adds.</returns>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public List<int> Indices
        {
            get
            {
                lock (m_Lock)
                {
                    // With no connection, Initialize is skipped and null is returned rather than
                    // an empty list.
                    if (m_DatabaseConnection != null)
                    {
                        this.Initialize();

                        // The list holds the database indices first, followed by the pending-add
                        // keys.
                        return (List<int>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// <summary xml:lang=\"en\">
        /// Fetches an entire row at the specified index value from the centering factors cal file.
        /// </summary>
        /// </summary>
        /// <param name="index">The primary key to look up.</param>
        /// <returns>Centering data row at the specified.  If the index was not found, the row 
        /// returned will be the default instance with RowFound == false</returns>
        public CalRow GetRow(Int32 index)
        {
            // Initialize is called under m_Lock on every call so the generic method fields are set
            // before use; once initialized it returns at once.
            lock (m_Lock)
            {
                this.Initialize();

                return (CalRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
            }
        }
        /// <summary>
        /// <summary xml:lang=\"en\">
        /// Sets the centering factors cal file row based on the index (primary key).  
        /// If addRow is false and the index is not in the database, no change will be made to the 
        /// file and false will be returned.  If addRow is true, the row will be added regardless of whether the index is currently in the file.
        /// </summary>
        /// </summary>
        /// <param name="index">The primary key to change/add.</param>
        /// <param name="value">The row to insert at the primary key.</param>
        /// <param name="addRow">If true, index will be inserted (regardless of whether it already exists).
        /// If false only an update to an existing row is permitted.</param>
        /// <returns>False if the update fails, or addRow is false and the index does not exist.</returns>
        public bool SetRow(Int32 index, CalRow value, bool addRow)
        {
            lock (m_Lock)
            {
                this.Initialize();

                // Returns true when it updates a stored row, replaces a pending add or makes a new
                // pending add. ItemChanged fires in each of these cases while m_Lock is still
                // held.
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, value, addRow });
            }
        }
        #endregion

        #region Internal and Protected methods
        protected override void ClearPendingAdds()
        {
            // Discards additions not yet handed to AddNewIndexes.
            m_pendingAdds.Clear();
        }
        protected override bool ValidItemChangedHandler()
        {
            // True when at least one handler is subscribed to ItemChanged.
            return (this.ItemChanged != null);
        }
        protected override void Initialize()
        {
            {
                // Runs only while m_Initialized is false, so later changes to the file name,
                // extension or family do not rebuild the type unless that flag is cleared.
                if (!m_Initialized)
                {
                    m_dataBase = new DataContext(m_DatabaseConnection);

                    // Example: name "Cf", extension "_cal" and current family "F" present in
                    // m_FamilyList give table "Cf_cal_F"; if the family is missing from the list,
                    // the table is "Cf_cal".
                    string actualFileName = m_FileName + m_FileNameExtension;
                    if (m_FamilyList != null)
                    {
                        if (m_CurrentFamily != null)
                        {
                            if (m_FamilyList.Contains(m_CurrentFamily))
                            {
                                actualFileName = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
                            }
                        }
                    }
                    m_InternalTableName = actualFileName;
                    // The generated type is the LINQ to SQL entity for this table, and every later
                    // query is typed by it.
                    m_GenCalTableType = this.BuildCalTableType(actualFileName);

                    // The workers' type argument is only known at runtime, so each worker is
                    // closed over the generated type once here and later called through
                    // MethodInfo.Invoke.
                    m_GetRowGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("GetFileRow", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    m_SetRowGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("SetFileRow", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    m_GetIndicesGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("GetIndices", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    // These inherited fields are filled here too, so code that holds only the
                    // MethodInfo can call AddNewIndexes, GetInternalTable, NotifyAll, Copy and
                    // Blank without naming the generated type.
                    m_AddNewIndexesGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("AddNewIndexes", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    m_GetInternalTableGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("GetInternalTable", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    m_NotifyAllGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("NotifyAll", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    // The parameter list selects the Copy overload that takes one SqlConnection.
                    m_CopyGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("Copy", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(SqlConnection) }, null).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    m_BlankGenericMethod = typeof(CenteringFactorsCalFile).GetMethod("Blank", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(new Type[] { this.m_GenCalTableType });

                    // Set last, so an exception while building the type leaves the instance
                    // uninitialized and the next call tries again.
                    m_Initialized = true;
                
                }
            }
        }
        /// <summary>
        /// The query is compiled once and cached in m_compiledGetValueQuery as object. The cast on
        /// return relies on the cache having been built for the same T, which holds while the
        /// generated type stays fixed; Copy clears the cache.
        /// </summary>
        private Func<DataContext, int, IQueryable<T>> GetCompiledQuery<T>()
            where T : class, ICenteringFactorsCalTable
        {
            if (m_compiledGetValueQuery == null)
            {

                // ***************************************************************
                // Build an expression tree for the following function:
                //    f(db, p_Index) => db.<PxMGet>.Where(
                //        calFile => calFile.Index.Equals(p_Index) )
                // ********************************/

                // *** db ***
                var parameterExpression_Db = Expression.Parameter(typeof(DataContext), "db");
                // *** p_Index ***
                var parameterExpression_p_Index = Expression.Parameter(typeof(Int32), "selectIndex");

                // Queryable has two Where overloads with two parameters each. The parameter-type
                // check keeps the one taking Expression<Func<T, bool>> and rejects the Func<T,
                // int, bool> form, so Single finds exactly one.
                var method = (from m in typeof(Queryable).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
                              where (m.Name == "Where") &&
                                    m.IsGenericMethodDefinition &&
                                    m.IsStatic == true &&
                                    m.GetGenericArguments().Length == 1 &&
                                    m.GetParameters().Length == 2 &&
                                    m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) &&
                                    m.GetParameters()
                                        .Select(p => p.ParameterType)
                                        .SequenceEqual(new Type[] {
                                            typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                            typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))
                                        })
                              select m
                                ).Single()
                                .MakeGenericMethod(typeof(T));

                // *** db.PxmGet ***
                var parameterExpression_GetTable = Expression.Call(parameterExpression_Db,
                    (from m in typeof(DataContext).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                     where (m.Name == "GetTable") &&
                           m.IsGenericMethodDefinition &&
                           m.IsStatic == false &&
                           m.GetGenericArguments().Length == 1 &&
                           m.GetParameters().Length == 0 &&
                           m.ReturnType == typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0]) &&
                           m.GetParameters()
                                .Select(p => p.ParameterType)
                                .SequenceEqual(new Type[] {
                                })
                     select m
                    ).Single()
                        .MakeGenericMethod(typeof(T))
                );

                // Lambda parameter for the row being filtered. The Index getter comes from
                // ICenteringFactorsCalTable, which T implements by constraint.
                var parameterExpression_calFile = Expression.Parameter(typeof(T), "calFile");

                // A null instance makes this a call to the static Queryable.Where. The lookup
                // above picks the generic, parameterless DataContext.GetTable<T>() over
                // GetTable(Type), and Quote wraps the lambda because Where expects an expression
                // tree, not a delegate.
                var expression = Expression.Call(null, method,
                    new Expression[] 
                    {
                        parameterExpression_GetTable, // db.PxmGet
                        
                        // quote the expression tree of calFile => calFile.Index.Equals(p_Index)
                        Expression.Quote(
                        // *** calFile => { calFile.Index.Equals(p_Index) } ***
                            Expression.Lambda<Func<T, bool>>(
                            // *** calFile.Index.Equals(p_Index) ***
                                Expression.Call(
                                // *** calFile.Index ***
                                    Expression.Property(parameterExpression_calFile, typeof(ICenteringFactorsCalTable).GetMethod("get_Index", new Type[] {})),
                                // *** .Equals ***
                                    typeof(Int32).GetMethod("Equals", new Type[] { typeof(int) }),
                                    parameterExpression_p_Index
                                ),
                                parameterExpression_calFile
                            )
                        )
                    }
                );
                
                // *** db => { db.<PxmGet>.Where.(calFile => calFile.Index.Equals(p_Index)) ***
                var lambdaExpression = Expression.Lambda<Func<DataContext, Int32, IQueryable<T>>>(expression, parameterExpression_Db, parameterExpression_p_Index);

                // CompiledQuery.Compile translates the tree once; each later call only binds a
                // DataContext and an index.
                m_compiledGetValueQuery = CompiledQuery.Compile(lambdaExpression);
            }

            return (Func<DataContext, Int32, IQueryable<T>>)m_compiledGetValueQuery;
        }
        /// <summary>
        /// Copies the first matching database row into a new CalRow, so callers never hold the
        /// tracked entity; the break ignores any further matches.
        /// </summary>
        private CalRow GetFileRow<T>(Int32 index)
            where T : class, ICenteringFactorsCalTable
        {
            CalRow retRow = new CalRow();

            lock (m_DatabaseConnection)
            {
                // The SQL runs when the foreach enumerates the result, which happens inside the
                // connection lock.
                IEnumerable<T> FileRows = GetCompiledQuery<T>().Invoke(m_dataBase, index);

                foreach (T row in FileRows)
                {
                    retRow = new CalRow(
                        row.RBW,
                        row.VBW,
                        row.P1,
                        row.P2,
                        row.P3,
                        row.Detector,
                        row.MinErr6db,
                        row.MaxErr6db,
                        row.Tune2DacDelta);
                    break;
                }
            }

            // Pending adds are consulted only when the database has no row, and come back as a
            // found copy, as database rows do. With neither, the returned default row has
            // RowFound false.
            if (!retRow.RowFound)
            {
                if (m_pendingAdds.ContainsKey(index))
                {
                    CalRow row = m_pendingAdds[index];
                    // Example: after SetRow(5, r, true) on a table without index 5, GetRow(5)
                    // lands here with r's nine values; writing to the returned object leaves the
                    // stored r unchanged.
                    retRow = new CalRow(row.RBW, row.VBW, row.P1, row.P2, row.P3, row.Detector, row.MinErr6db, row.MaxErr6db, row.Tune2DacDelta);
                }
            }
            return retRow;
        }
        /// <summary>
        /// Tries, in order, an update of the stored row, a replacement of a pending add, and then a
        /// new pending add if addRow is true. ItemChanged fires only on those three success paths.
        /// </summary>
        private bool SetFileRow<T>(Int32 index, CalRow valueRow, bool addRow)
            where T : class, ICenteringFactorsCalTable, new()
        {
            bool success = false;
 
            lock (m_DatabaseConnection)
            {
                // The assignments change the entity tracked by m_dataBase and reach the table only
                // when that context submits its changes. Index is not assigned, so the key stays
                // the same.
                foreach (T row in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    row.RBW = valueRow.RBW;
                    row.VBW = valueRow.VBW;
                    row.P1 = valueRow.P1;
                    row.P2 = valueRow.P2;
                    row.P3 = valueRow.P3;
                    row.Detector = valueRow.Detector;
                    row.MinErr6db = valueRow.MinErr6db;
                    row.MaxErr6db = valueRow.MaxErr6db;
                    row.Tune2DacDelta = valueRow.Tune2DacDelta;

                    success = true;
                    break;
                }
            }
            // The event is raised after the connection lock is released.
            if (success)
            {
                SendItemChanged(index, valueRow);
                return true;
            }
            // Remove followed by Add stores the caller's own instance in place of the old entry.
            // addRow is not checked here because the index is already pending.
            if (m_pendingAdds.ContainsKey(index))
            {
                m_pendingAdds.Remove(index);
                m_pendingAdds.Add(index, valueRow);
                SendItemChanged(index, valueRow);
                return true;
            }
            // Reached only when the index is neither stored nor pending, so Add cannot fail on a
            // duplicate key.
            if (addRow)
            {
                m_pendingAdds.Add(index, valueRow);
                SendItemChanged(index, valueRow);
                return true;
            }

            // With addRow false and an unknown index, nothing changes and no event fires.
            return false;
        }
        /// <summary>
        /// Turns every pending add into a new entity queued with InsertOnSubmit, then empties the
        /// dictionary. The rows are written only when the context next submits.
        /// </summary>
        private void AddNewIndexes<T>()
            where T : class, ICenteringFactorsCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                var table = m_dataBase.GetTable<T>();

                foreach (KeyValuePair<int, CalRow> vp in m_pendingAdds)
                {
                    var newRow = new T();

                    // The dictionary key becomes the primary key.
                    newRow.Index = vp.Key;
                    newRow.RBW = vp.Value.RBW;
                    newRow.VBW = vp.Value.VBW;
                    newRow.P1 = vp.Value.P1;
                    newRow.P2 = vp.Value.P2;
                    newRow.P3 = vp.Value.P3;
                    newRow.Detector = vp.Value.Detector;
                    newRow.MinErr6db = vp.Value.MinErr6db;
                    newRow.MaxErr6db = vp.Value.MaxErr6db;
                    newRow.Tune2DacDelta = vp.Value.Tune2DacDelta;

                    table.InsertOnSubmit(newRow);
                }

                // Cleared once every entry is queued; from here on, GetFileRow and GetIndices no
                // longer report these rows from the dictionary.
                m_pendingAdds.Clear();
            }
        }
        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        private void Blank<T>()
            where T : class, ICenteringFactorsCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> table = m_dataBase.GetTable<T>();
                // ToList loads every row inside the connection lock, and each loaded row is then
                // marked for deletion in m_dataBase.
                table.DeleteAllOnSubmit(table.Select(calFile => calFile).ToList());
            }
        }
        /// <summary>
        /// Replaces this table's rows with every row of the table of the same name reachable
        /// through fromDb. Both connections are locked, the destination first.
        /// </summary>
        private void Copy<T>(SqlConnection fromDb)
            where T : class, ICenteringFactorsCalTable
        {
            lock (m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    var table = m_dataBase.GetTable<T>();
                    IEnumerable<T> rows = table.Select(calFile => calFile).ToList();
                    // The destination table is emptied and submitted before the bulk copy. This
                    // prevents primary key clashes with the copied rows; both run in the copy's
                    // transaction, so if the copy then fails, the table keeps its rows.
                    table.DeleteAllOnSubmit<T>(rows);
                    this.SafeSubmit();

                    // Each dot-separated part is wrapped in brackets with any ] doubled, e.g.
                    // Cal.Cf]x becomes [Cal].[Cf]]x], so every part is read as one identifier in
                    // the SELECT.
                    string quotedTableName = string.Join(".", m_InternalTableName.Split('.').Select(part => "[" + part.Replace("]", "]]") + "]").ToArray());

                    // The source query runs on fromDb, and its reader streams the rows straight
                    // into the bulk copy.
                    SqlCommand source = new SqlCommand("SELECT * FROM " + quotedTableName, fromDb);
                    SqlDataReader soureReader = source.ExecuteReader();

                    // The bulk copy bypasses m_dataBase and writes on m_DatabaseConnection inside
                    // m_CopyTransaction; DestinationTableName gets the name without brackets.
                    using (SqlBulkCopy bulkCopier = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                    {
                        try
                        {
                            bulkCopier.DestinationTableName = m_InternalTableName;
                            bulkCopier.WriteToServer(soureReader);
                        }
                        catch (Exception e)
                        {
                            // The failure is rethrown as a plain Exception whose message carries
                            // the original message after a line break.
                            throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
                        }
                        finally
                        {
                            // The reader is closed whether or not the copy succeeds.
                            soureReader.Close();

                        }
                    }
                    // A new context replaces the one that tracked the deleted rows, and the
                    // compiled query is dropped so the next GetCompiledQuery call rebuilds it.
                    m_dataBase = new DataContext(m_DatabaseConnection);
                    m_compiledGetValueQuery = null;
                }
            }
        }
        /// <summary>
        /// Raises ItemChanged once for every stored row, using the index and values from the
        /// database; pending adds are not included.
        /// </summary>
        private void NotifyAll<T>()
            where T : class, ICenteringFactorsCalTable, new()
        {
            // The query is only built here; it runs at ToList, inside the connection lock.
            IQueryable<T> dataSource = m_dataBase.GetTable<T>().Select(calfile => calfile);
            List<T> rows;

            lock (m_DatabaseConnection)
            {
                rows = dataSource.ToList();
            }
            //To be safe*(what about someone setting while we are iterating?)
            //* We fetch the rows from db,
            //* then we foreach over the result set
            foreach (T row in rows)
            {
                CalRow value = new CalRow(
                    row.RBW,
                    row.VBW,
                    row.P1,
                    row.P2,
                    row.P3,
                    row.Detector,
                    row.MinErr6db,
                    row.MaxErr6db,
                    row.Tune2DacDelta);

                // Each event carries a new CalRow with RowFound true.
                SendItemChanged(row.Index, value);
            }
        }
        /// <summary>
        /// Returns the stored indices followed by the pending-add keys. The table is read inside
        /// the connection lock and the dictionary is read afterwards.
        /// </summary>
        private List<int> GetIndices<T>()
            where T : class, ICenteringFactorsCalTable
        {
            List<int> retVal;
    
            var table = m_dataBase.GetTable<T>();

            lock (m_DatabaseConnection)
            {
                retVal = table.Select(calFile => calFile.Index).ToList();
            }
            foreach (KeyValuePair<int, CalRow> row in m_pendingAdds)
            {
                retVal.Add(row.Key);
            }

            return retVal;

        }
        /// <summary>
        /// Returns Table&lt;T&gt; as object, so a caller holding only the MethodInfo can use it
        /// without naming the generated type.
        /// </summary>
        private object GetInternalTable<T>()
            where T : class, ICenteringFactorsCalTable
        {
            return m_dataBase.GetTable<T>();
        }
        #endregion

        #region Private Helper methods
        /// <summary>
        /// Emits a public type named after the table into a new run-only dynamic assembly. The type
        /// implements ICenteringFactorsCalTable with field-backed properties for Index and for each
        /// m_TableColumns entry, and LINQ to SQL Table and Column attributes map it to the table.
        /// </summary>
        private Type BuildCalTableType(string tableName)
        {
            m_InternalTableName = tableName;

            AssemblyName tempAssemblyName = new AssemblyName(
                "GenericCalTable");

            TypeBuilder tb = AppDomain.CurrentDomain.DefineDynamicAssembly(
                tempAssemblyName,
                AssemblyBuilderAccess.Run).DefineDynamicModule(
                tempAssemblyName.Name).DefineType(tableName, TypeAttributes.Public);

            tb.AddInterfaceImplementation(typeof(ICenteringFactorsCalTable));


            // tableMembers[0], the first public property reflection reports on TableAttribute, is
            // the one set to the table name.
            PropertyInfo[] tableMembers = typeof(TableAttribute).GetProperties();
            CustomAttributeBuilder tableAttBuilder = new CustomAttributeBuilder(
                    typeof(TableAttribute).GetConstructor(Type.EmptyTypes),
                    new object[] { },
                    new PropertyInfo[] { tableMembers[0] },
                    new object[] { tableName });

            tb.SetCustomAttribute(tableAttBuilder);

            Type NetColumnAttributeType = typeof(ColumnAttribute);

            // Index is the key: it is stored in m_Index, typed Int NOT NULL and flagged
            // IsPrimaryKey, which lets the context identify rows for updates and deletes.
            PropertyBuilder pb = BuildFieldAndProperty(tb, "Index", typeof(int));

            CustomAttributeBuilder columnAttributeBuilder = new CustomAttributeBuilder(
            NetColumnAttributeType.GetConstructor(Type.EmptyTypes),
            new Object[] { },
            new PropertyInfo[] {
                        NetColumnAttributeType.GetProperty("Storage"),
                        NetColumnAttributeType.GetProperty("DbType"),
                        NetColumnAttributeType.GetProperty("IsPrimaryKey")
                    },
            new Object[] { "m_Index", "Int NOT NULL", true });

            pb.SetCustomAttribute(columnAttributeBuilder);

            // Example: Detector's type prints as System.String, so it gets varchar(500) NOT NULL,
            // while RBW's System.Double gets Float NOT NULL. The Int test comes first, so a type
            // string for a nullable int gets Int.
            foreach (string colName in m_TableColumns.Keys)
            {
                string actualColType = m_TableColumns[colName].ToString();
                StringBuilder dbType = new StringBuilder();

                if (actualColType.Contains("Int"))
                {
                    dbType.Append("Int");
                }
                else if (actualColType.Contains("Double"))
                {
                    dbType.Append("Float");
                }
                else if (actualColType.Contains("Bool"))
                {
                    dbType.Append("Bit");
                }
                else if (actualColType.Contains("String"))
                {
                    dbType.Append("varchar(500)");
                }
                // Only a type name containing Nullable escapes NOT NULL, so string columns are
                // declared NOT NULL as well.
                if (!actualColType.Contains("Nullable"))
                {
                    dbType.Append(" NOT NULL");
                }

                // Storage names the private field m_<column> that BuildFieldAndProperty creates,
                // so LINQ to SQL reads and writes that field directly; Name maps the property to
                // the column of the same name.
                pb = BuildFieldAndProperty(tb, colName, m_TableColumns[colName]);

                columnAttributeBuilder = new CustomAttributeBuilder(
                NetColumnAttributeType.GetConstructor(Type.EmptyTypes),
                new Object[] { },
                new PropertyInfo[] {
                        NetColumnAttributeType.GetProperty("Name"),
                        NetColumnAttributeType.GetProperty("Storage"),
                        NetColumnAttributeType.GetProperty("DbType")
                    },
                new Object[] { colName,
                               "m_" + colName,
                               dbType.ToString()
                              });

                pb.SetCustomAttribute(columnAttributeBuilder);
  
            }

            // CreateType finishes the type and fails if any interface member is left without an
            // implementation.
            return tb.CreateType();

        }
        /// <summary>
        /// Defines a private field m_&lt;name&gt; and a property whose accessors only store or load
        /// that field, and binds both accessors to the interface's set_&lt;name&gt; and
        /// get_&lt;name&gt;.
        /// </summary>
        PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
        {

            FieldBuilder fb = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);

            PropertyBuilder pb = tb.DefineProperty(name, System.Reflection.PropertyAttributes.None, fieldType, null);

            MethodBuilder setMethod = tb.DefineMethod("set_" + name,
                                                      MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName,
                                                      typeof(void),
                                                      new Type[] { fieldType });

            ILGenerator setGenerator = setMethod.GetILGenerator();

            // Setter IL: push this, push the value argument, then store it into the field.
            setGenerator.Emit(OpCodes.Ldarg_0);
            setGenerator.Emit(OpCodes.Ldarg_1);
            setGenerator.Emit(OpCodes.Stfld, fb);
            setGenerator.Emit(OpCodes.Ret);

            pb.SetSetMethod(setMethod);

            // Virtual and NewSlot together with DefineMethodOverride make the accessor the
            // interface implementation. A name missing from ICenteringFactorsCalTable gives a null
            // target here, and building the type fails.
            tb.DefineMethodOverride(setMethod, typeof(ICenteringFactorsCalTable).GetMethod("set_" + name));


            MethodBuilder getMethod = tb.DefineMethod("get_" + name,
                                                      MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName,
                                                      fieldType,
                                                      new Type[] { });

            ILGenerator getGenerator = getMethod.GetILGenerator();

            // Getter IL: push this, load the field, then return it.
            getGenerator.Emit(OpCodes.Ldarg_0);
            getGenerator.Emit(OpCodes.Ldfld, fb);
            getGenerator.Emit(OpCodes.Ret);

            pb.SetGetMethod(getMethod);

            tb.DefineMethodOverride(getMethod, typeof(ICenteringFactorsCalTable).GetMethod("get_" + name));

            return pb;

        }
        /// <summary>
        /// Handlers run synchronously on the calling thread, and each call creates a new event args
        /// object.
        /// </summary>
        private void SendItemChanged(Int32 index, CalRow value)
        {
            if (this.ItemChanged != null)
            {
                this.ItemChanged(this, new CenteringFactorsCalFileChangedEventArgs(index, value));
            }
        }
        #endregion

        #region private structures and classes
        /// <summary>
        /// Holds one row's values without its index. The parameterless constructor marks the row as
        /// not found and the full constructor marks it as found; RowFound cannot change after
        /// construction.
        /// </summary>
        public class CalRow
        {
            public double RBW;
            public double VBW;
            public double P1;
            public double P2;
            public double P3;
            public double MinErr6db;
            public double MaxErr6db;
            public double Tune2DacDelta;
            public string Detector;
            private bool m_RowFound;
            public bool RowFound
            {
                get { return m_RowFound; }
            }
            public CalRow()
            {
                m_RowFound = false;
            }
            public CalRow(
                double rbw,
                double vbw,
                double p1,
                double p2,
                double p3,
                string detector,
                double minErr6db,
                double maxErr6db,
                double tune2DacDelta)
            {
                m_RowFound = true;
                RBW = rbw;
                VBW = vbw;
                P1 = p1;
                P2 = p2;
                P3 = p3;
                Detector = detector;
                MinErr6db = minErr6db;
                MaxErr6db = maxErr6db;
                Tune2DacDelta = tune2DacDelta;


            }
            /// <summary>
            /// Looks up a column by name, upper-casing colName first, so "p2" returns P2 boxed as a
            /// double. Unknown names, Index included, return null.
            /// </summary>
            public object GetColumn(string colName)
            {
                object retVal = null;

                switch (colName.ToUpper())
                {
                    case "RBW":
                        retVal = RBW;
                        break;
                    case "VBW":
                        retVal = VBW;
                        break;
                    case "P1":
                        retVal = P1;
                        break;
                    case "P2":
                        retVal = P2;
                        break;
                    case "P3":
                        retVal = P3;
                        break;
                    case "DETECTOR":
                        retVal = Detector;
                        break;
                    case "MINERR6DB":
                        retVal = this.MinErr6db;
                        break;
                    case "MAXERR6DB":
                        retVal = this.MaxErr6db;
                        break;
                    case "TUNE2DACDELTA":
                        retVal = this.Tune2DacDelta;
                        break;

                }
                return retVal;
            }
        }
        #endregion

        /// <summary>
        /// Handler type for ItemChanged; the event args carry the index and its CalRow.
        /// </summary>
        public delegate void ItemChangedEventHandler(object sender, CenteringFactorsCalFileChangedEventArgs e);

        /// <summary>
        /// Raised by SetFileRow on every successful set and by NotifyAll once for each stored row.
        /// </summary>
        public event ItemChangedEventHandler ItemChanged;
        
    }
}
