/*
 * Stores calibration rows in a SQL Server table through LINQ to SQL, keyed by an integer index,
 * and lets callers read, update, add, clear and bulk-copy them. Each public member takes m_Lock
 * and calls Initialize, which builds the DataContext and reflection handles once. It then hands
 * off to a private helper that locks the connection object around its database work. Rows set with
 * addRow true that are not yet in the table wait in m_pendingAdds, lookups merge them in after the
 * database rows, and AddNewIndexes turns them into queued inserts. Updates, adds and NotifyAll
 * raise ItemChanged with an index and a row.
 */
namespace Agilent.SAPhysics.AlignData.CalFiles
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Linq;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    public class DoublyFlatnessCalFile : BaseCalFile
    {
        /// <summary>
        /// Table name used in the raw SQL of both Copy overloads; Initialize copies it from
        /// m_FileName.
        /// </summary>
        private string m_InternalTableName;
        /// <summary>
        /// Rows queued by SetFileRow with addRow true whose index was not found in the database,
        /// keyed by index. They live only in memory until AddNewIndexes turns them into queued
        /// inserts.
        /// </summary>
        Dictionary<int, DoublyFlatnessCalRow> m_pendingAdds;
        /// <summary>
        /// Cache for the compiled center-frequency query built by GetCompiledFreqQuery; both Copy
        /// overloads set it to null so the next lookup rebuilds it.
        /// </summary>
        Func<DataContext, double, IQueryable<DoublyFlatnessCalTable>> m_CompiledFreqQuery;

        public delegate void ItemChangedEventHandler(object sender, DoublyFlatnessCalFileChangedEventArgs e);

        public event ItemChangedEventHandler ItemChanged;

        public DoublyFlatnessCalFile() : base()
        {
            m_pendingAdds = new Dictionary<int, DoublyFlatnessCalRow>();
            // This matches the Table attribute name on DoublyFlatnessCalTable, so the raw SQL
            // built from m_InternalTableName and the LINQ mapping address the same table.
            m_FileName = "YtfDoublyFlatnessValues";
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public DoublyFlatnessCalRow this[int index]
        {
            get
            {
                // GetRow returns null when the index is neither in the database nor pending, and
                // the getter turns that into an exception.
                var row = this.GetRow(index);
                if (row == null)
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
                else
                {
                    return row;
                }
            }

            set
            {
                // addRow is false, so assigning through the indexer only replaces a row already in
                // the database or in m_pendingAdds; an unknown index throws instead of being
                // added.
                if (!this.SetRow(index, value, false))
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public List<int> Indices
        {
            get
            {
                lock (m_Lock)
                {
                    // With no connection the property returns null rather than an empty list, and
                    // Initialize is skipped.
                    if (m_DatabaseConnection != null)
                    {
                        this.Initialize();
                        return this.GetIndices();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// The database row is taken first and a pending row is the fallback; the result is null
        /// when neither has the index.
        /// </summary>
        public DoublyFlatnessCalRow GetRow(int index)
        {
            lock (m_Lock)
            {
                this.Initialize();
                return this.GetFileRow(index);
            }
        }

        /// <summary>
        /// Builds a new dictionary on every call from all database rows and all pending rows.
        /// </summary>
        public Dictionary<Tuple<double, int>, DoublyFlatnessCalRow> GetFreqIndexTable()
        {
            lock (m_Lock)
            {
                this.Initialize();
                return this.GetEntireTableByFreq();
            }
        }

        /// <summary>
        /// Returns false only when the index is unknown and addRow is false; SetFileRow decides
        /// which target is updated.
        /// </summary>
        public bool SetRow(int index, DoublyFlatnessCalRow value, bool addRow)
        {
            lock (m_Lock)
            {
                this.Initialize();
                return this.SetFileRow(index, value, addRow);
            }
        }

        public void ClearAndUpdateTable()
        {
            lock (m_Lock)
            {
                this.Initialize();
                // An empty dictionary makes Copy delete every row and insert none, so the table is
                // left empty.
                this.Copy(new Dictionary<int, DoublyFlatnessCalRow>());
            }

            // Called only after m_Lock has been released.
            this.DoNotify();
        }

        public int[] GetIndicesForFreq(double centerFreq)
        {
            lock (m_Lock)
            {
                this.Initialize();
                // Matching uses exact double equality, so 2.5e9 finds only rows stored as exactly
                // 2.5e9, not 2.5000001e9.
                return this.GetFileRows(centerFreq).Keys.ToArray();
            }
        }

        public int GetIndexForFreqBand(double centerFreq, int band)
        {
            lock (this.m_Lock)
            {
                this.Initialize();
                // First throws InvalidOperationException when no row at that frequency has the
                // requested band; with several matches the first one enumerated wins.
                return this.GetFileRows(centerFreq).Where(freqRows => freqRows.Value.Band == band).Select(freqRows => freqRows.Key).First();
            }
        }

        /// <summary>
        /// Not locked itself; every caller in this class already holds m_Lock. The body runs once,
        /// because m_Initialized is set only at its end.
        /// </summary>
        protected override void Initialize()
        {
            if (!this.m_Initialized)
            {
                m_dataBase = new DataContext(m_DatabaseConnection);
                m_InternalTableName = this.m_FileName;

                if (CurrentValueColumn == null)
                {
                    CurrentValueColumn = "Value";
                }

                m_GenCalTableType = typeof(DoublyFlatnessCalTable);

                // These MethodInfo handles go into base fields so that code holding them can call
                // this class's private helpers by reflection.
                m_AddNewIndexesGenericMethod = typeof(DoublyFlatnessCalFile).GetMethod("AddNewIndexes", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // Copy has two overloads, so the lookup passes the SqlConnection parameter type; a
                // lookup by name alone would throw AmbiguousMatchException.
                m_CopyGenericMethod = typeof(DoublyFlatnessCalFile).GetMethod("Copy", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, CallingConventions.Any, new[] { typeof(SqlConnection) }, null);
                m_NotifyAllGenericMethod = typeof(DoublyFlatnessCalFile).GetMethod("NotifyAll", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                m_GetInternalTableGenericMethod = typeof(DoublyFlatnessCalFile).GetMethod("GetInternalTable", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // Blank is generic, so it is closed over m_GenCalTableType
                // (DoublyFlatnessCalTable) before being stored.
                m_BlankGenericMethod = typeof(DoublyFlatnessCalFile).GetMethod("Blank", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(m_GenCalTableType);

                m_Initialized = true;
            }
        }

        /// <summary>
        /// Empties only the in-memory queue; inserts already queued on the DataContext are
        /// unaffected.
        /// </summary>
        protected override void ClearPendingAdds()
        {
            this.m_pendingAdds.Clear();
        }

        /// <summary>
        /// True when ItemChanged has at least one subscriber.
        /// </summary>
        protected override bool ValidItemChangedHandler()
        {
            return (this.ItemChanged != null);
        }

        /// <summary>
        /// On first use, builds and compiles a query equal to db.GetTable&lt;T&gt;().Where(calFile
        /// =&gt; calFile.Index.Equals(selectIndex)) and caches it in m_compiledGetValueQuery. Later
        /// calls reuse it until a Copy clears the cache.
        /// </summary>
        private Func<DataContext, int, IQueryable<T>> GetCompiledQuery<T>() where T : DoublyFlatnessCalTable
        {
            if (m_compiledGetValueQuery == null)
            {
                var db = Expression.Parameter(typeof(DataContext), "db");
                // The filters below keep only the Queryable.Where overload whose predicate is
                // Expression<Func<T,bool>>, not the one that also takes an element position;
                // Single throws unless exactly one method matches.
                var selectIndex = Expression.Parameter(typeof(int), "selectIndex");

                //This is the method info for the .Where method of the calfileType<T> (ex. callfiletype<T>.Where)
                var WhereMethod = typeof(Queryable).GetMethods()
                    .Single(m =>
                        m.Name == "Where"
                        && m.IsGenericMethodDefinition == true
                        && m.IsStatic == true
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 2
                        && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p => p.ParameterType)
                                            .SequenceEqual(new Type[] {
                                                            typeof(IQueryable<>)
                                                                .MakeGenericType(m.GetGenericArguments()[0]),
                                                            typeof(System.Linq.Expressions.Expression<>)
                                                                .MakeGenericType(
                                                                    typeof(Func<,>).MakeGenericType(
                                                                        m.GetGenericArguments()[0], typeof(bool)))})).MakeGenericMethod(typeof(T));

                //This is the method info for the .GetTable method of the DataContext
                //Does the same thing as >>> db.GetTable<T>();
                var getTableMethod = typeof(DataContext).GetMethods()
                    .Single(m =>
                        m.Name == "GetTable"
                        && m.IsGenericMethodDefinition == true
                        && m.IsStatic == false
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 0
                        && m.ReturnType == typeof(System.Data.Linq.Table<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { })).MakeGenericMethod(typeof(T));


                //===================================================================================
                //Here begins the expression that builds the compiled query.
                //===================================================================================
                //db => db.GetTable<T>()
                //      .Where(calFile => calFile.Index.Equals(selectIndex));

                //We first construct our call chain next
                //that is: db.GetTable<T>().Where(calFile => calFile.Index.Equals(selectIndex))

                //===============
                //This is the call to db.GetTable<T>()
                //===============
                var GetTable_MethodCall = Expression.Call(
                                                        db,
                                                        getTableMethod, new Expression[] { });

                //===============
                //Here is the lambda expression for the lambda in there method parameters : calFile => calFile.Index.Equals(selectIndex)
                //===============
                var calFile = Expression.Parameter(typeof(T), "calFile");
                // Expression.Property accepts this getter MethodInfo and turns it into an access
                // of the Index property, which LINQ to SQL translates to the mapped column.
                var getIndexOfCalFileMethod = typeof(DoublyFlatnessCalTable).GetMethod("get_Index", new Type[] { });

                // This lambda is wrapped in Expression.Quote below because Queryable.Where takes
                // an expression tree argument, not a delegate.
                var lambda_IndexEqualsValueExpr = Expression.Lambda<Func<T, bool>>(
                                                                                Expression.Call(
                                                                                    Expression.Property(calFile, getIndexOfCalFileMethod),
                                                                                    typeof(int).GetMethod("Equals", (new Type[] { typeof(int) })),
                                                                                    new Expression[] { selectIndex }),
                                                                                new ParameterExpression[] { calFile });
                //===============
                //Here we call CalFIle.Where(calFile => calFile.Index.Equals(selectIndex))
                //===============
                var Where_method_Call = Expression.Call(
                                                        null,
                                                        WhereMethod,
                                                        new Expression[] { GetTable_MethodCall, Expression.Quote(lambda_IndexEqualsValueExpr) });





                // CompiledQuery.Compile does the query translation once; each Invoke then supplies
                // only a DataContext and an index.
                m_compiledGetValueQuery = CompiledQuery.Compile(
                                                    Expression.Lambda<Func<DataContext, int, IQueryable<T>>>(
                                                        Where_method_Call,
                                                            new ParameterExpression[] { db, selectIndex }));
            }

            // The cached delegate is cast back with as, so a T other than the one it was first
            // compiled for would yield null; every call in this class uses DoublyFlatnessCalTable.
            return m_compiledGetValueQuery as Func<DataContext, int, IQueryable<T>>;
        }

        /// <summary>
        /// Built the same way as GetCompiledQuery, but it filters on CenterFreq equal to a double
        /// and is cached in m_CompiledFreqQuery. Storing an IQueryable&lt;T&gt; result as
        /// IQueryable&lt;DoublyFlatnessCalTable&gt; relies on IQueryable's covariance.
        /// </summary>
        private Func<DataContext, double, IQueryable<DoublyFlatnessCalTable>> GetCompiledFreqQuery<T>() where T : DoublyFlatnessCalTable
        {
            if (m_CompiledFreqQuery == null)
            {
                var db = Expression.Parameter(typeof(DataContext), "db");
                var selectFreq = Expression.Parameter(typeof(double), "selectFreq");

                //This is the method info for the .Where method of the calfileType<T> (ex. callfiletype<T>.Where)
                var WhereMethod = typeof(Queryable).GetMethods()
                    .Single(m =>
                        m.Name == "Where"
                        && m.IsGenericMethodDefinition == true
                        && m.IsStatic == true
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 2
                        && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p => p.ParameterType)
                                            .SequenceEqual(new Type[] {
                                                            typeof(IQueryable<>)
                                                                .MakeGenericType(m.GetGenericArguments()[0]),
                                                            typeof(System.Linq.Expressions.Expression<>)
                                                                .MakeGenericType(
                                                                    typeof(Func<,>).MakeGenericType(
                                                                        m.GetGenericArguments()[0], typeof(bool)))})).MakeGenericMethod(typeof(T));

                //This is the method info for the .GetTable method of the DataContext
                //Does the same thing as >>> db.GetTable<T>();
                var getTableMethod = typeof(DataContext).GetMethods()
                    .Single(m =>
                        m.Name == "GetTable"
                        && m.IsGenericMethodDefinition == true
                        && m.IsStatic == false
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 0
                        && m.ReturnType == typeof(System.Data.Linq.Table<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { })).MakeGenericMethod(typeof(T));


                //===================================================================================
                //Here begins the expression that builds the compiled query.
                //===================================================================================
                //db => db.GetTable<T>()
                //      .Where(calFile => calFile.CenterFreq.Equals(selectFreq));

                //We first construct our call chain next
                //that is: db.GetTable<T>().Where(calFile => calFile.CenterFreq.Equals(selectFreq))

                //===============
                //This is the call to db.GetTable<T>()
                //===============
                var GetTable_MethodCall = Expression.Call(
                                                        db,
                                                        getTableMethod, new Expression[] { });

                //===============
                //Here is the lambda expression for the lambda in there method parameters : calFile => calFile.CenterFreq.Equals(selectFreq)
                //===============
                var calFile = Expression.Parameter(typeof(T), "calFile");
                var getCenterFreqOfCalFileMethod = typeof(DoublyFlatnessCalTable).GetMethod("get_CenterFreq", new Type[] { });

                var lambda_IndexEqualsValueExpr = Expression.Lambda<Func<T, bool>>(
                                                                                Expression.Call(
                                                                                    Expression.Property(calFile, getCenterFreqOfCalFileMethod),
                                                                                    typeof(double).GetMethod("Equals", (new Type[] { typeof(double) })),
                                                                                    new Expression[] { selectFreq }),
                                                                                new ParameterExpression[] { calFile });
                //===============
                //Here we call CalFIle.Where(calFile => calFile.CenterFreq.Equals(selectFreq))
                //===============
                var Where_method_Call = Expression.Call(
                                                        null,
                                                        WhereMethod,
                                                        new Expression[] { GetTable_MethodCall, Expression.Quote(lambda_IndexEqualsValueExpr) });

                this.m_CompiledFreqQuery = CompiledQuery.Compile(
                                                    Expression.Lambda<Func<DataContext, double, IQueryable<T>>>(
                                                        Where_method_Call,
                                                            new ParameterExpression[] { db, selectFreq }));
            }

            return this.m_CompiledFreqQuery;
        }

        private DoublyFlatnessCalRow GetFileRow(int index)
        {
            DoublyFlatnessCalRow value = null;
            // Locks the shared connection object, which every helper here uses to serialize
            // DataContext work.
            lock (this.m_DatabaseConnection)
            {
                //Retreive the value from the database
                foreach (var calFileRow in GetCompiledQuery<DoublyFlatnessCalTable>().Invoke(this.m_dataBase, index))
                {
                    // The primary key is Index plus Band, so several rows may share an index; only
                    // the first row returned is used.
                    value = new DoublyFlatnessCalRow(calFileRow.AlignmentTime, calFileRow.CenterFreq, calFileRow.DeltaCenter, calFileRow.CenterGain, calFileRow.DeltaPeak, calFileRow.PeakGain, calFileRow.Ripple, calFileRow.Band);
                    break;
                }
            }

            // A pending row is used only when the database has none for this index, so a database
            // row wins over a pending one with the same index.
            if (value == null && this.m_pendingAdds.ContainsKey(index))
            {
                value = this.m_pendingAdds[index];
            }

            return value;
        }

        private Dictionary<int, DoublyFlatnessCalRow> GetFileRows(double centerFreq)
        {
            Dictionary<int, DoublyFlatnessCalRow> retVal = null;

            lock (this.m_DatabaseConnection)
            {
                // The cast runs the implicit operator on DoublyFlatnessCalRow, which drops Index;
                // the index survives as the dictionary key. ToDictionary throws ArgumentException
                // if two rows at this frequency share an index.
                retVal = this.GetCompiledFreqQuery<DoublyFlatnessCalTable>().Invoke(this.m_dataBase, centerFreq).ToDictionary(k => k.Index, v => (DoublyFlatnessCalRow)v);
            }

            // Pending rows with exactly the same CenterFreq are appended; Add throws
            // ArgumentException if a pending index is already among the database rows.
            foreach (var row in this.m_pendingAdds.Where(row => row.Value.CenterFreq == centerFreq))
            {
                retVal.Add(row.Key, row.Value);
            }

            return retVal;
        }

        /// <summary>
        /// Tries three targets in order: an existing database entity, then an existing pending row,
        /// then a new pending row, the last only when addRow is true. For example, index 7 absent
        /// everywhere with addRow false returns false and raises no event. With addRow true it is
        /// queued, ItemChanged fires, and GetRow(7) then returns it from m_pendingAdds.
        /// </summary>
        private bool SetFileRow(int index, DoublyFlatnessCalRow valueRow, bool addRow)
        {
            bool rowFound = false;
            lock (this.m_DatabaseConnection)
            {
                //Retreive the value from the database
                foreach (var calFileRow in GetCompiledQuery<DoublyFlatnessCalTable>().Invoke(this.m_dataBase, index))
                {
                    // Only the tracked entity changes here; the database sees the change when the
                    // DataContext's changes are next submitted, which this method does not do.
                    calFileRow.AlignmentTime = valueRow.AlignmentTime;
                    calFileRow.CenterFreq = valueRow.CenterFreq;
                    calFileRow.DeltaCenter = valueRow.DeltaCenter;
                    calFileRow.CenterGain = valueRow.CenterGain;
                    calFileRow.DeltaPeak = valueRow.DeltaPeak;
                    calFileRow.PeakGain = valueRow.PeakGain;
                    calFileRow.Ripple = valueRow.Ripple;
                    calFileRow.Band = valueRow.Band;
                    rowFound = true;
                    break;
                }
            }

            if (rowFound)
            {
                // Raised after the connection lock is left, while the caller still holds m_Lock.
                this.SendItemChanged(index, valueRow);
                return true;
            }
            else if (this.m_pendingAdds.ContainsKey(index))
            {
                // Remove followed by Add replaces the pending value of an index that is already
                // queued.
                this.m_pendingAdds.Remove(index);
                this.m_pendingAdds.Add(index, valueRow);
                this.SendItemChanged(index, valueRow);
                return true;
            }
            else if (addRow == true)
            {
                this.m_pendingAdds.Add(index, valueRow);
                this.SendItemChanged(index, valueRow);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns every pending row into a new entity queued with InsertOnSubmit, then empties
        /// m_pendingAdds. The rows reach the database only when the context is submitted, and after
        /// that lookups find them through the queries.
        /// </summary>
        private void AddNewIndexes()
        {
            lock (this.m_DatabaseConnection)
            {
                var table = this.m_dataBase.GetTable<DoublyFlatnessCalTable>();
                foreach (var newIndex in this.m_pendingAdds)
                {
                    DoublyFlatnessCalTable calFile = new DoublyFlatnessCalTable();
                    calFile.Index = newIndex.Key;
                    calFile.AlignmentTime = newIndex.Value.AlignmentTime;
                    calFile.CenterFreq = newIndex.Value.CenterFreq;
                    calFile.DeltaCenter = newIndex.Value.DeltaCenter;
                    calFile.CenterGain = newIndex.Value.CenterGain;
                    calFile.DeltaPeak = newIndex.Value.DeltaPeak;
                    calFile.PeakGain = newIndex.Value.PeakGain;
                    calFile.Ripple = newIndex.Value.Ripple;
                    calFile.Band = newIndex.Value.Band;

                    table.InsertOnSubmit(calFile);
                }

                this.m_pendingAdds.Clear();
            }
        }

        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        private void Blank<T>() where T : DoublyFlatnessCalTable
        {
            lock (this.m_DatabaseConnection)
            {
                var table = this.m_dataBase.GetTable<T>();
                // Reads every row into a list and queues all of them for deletion; nothing here
                // calls SubmitChanges or SafeSubmit.
                table.DeleteAllOnSubmit(table.Select(calFile => calFile).ToList());
            }
        }

        /// <summary>
        /// Replaces this table's contents with those of the same-named table on fromDb. Locks are
        /// taken in a fixed order: this connection first, then fromDb.
        /// </summary>
        private void Copy(SqlConnection fromDb)
        {
            lock (this.m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    var table = this.m_dataBase.GetTable<DoublyFlatnessCalTable>();
                    var deleteTable = table.Select(calFile => calFile).ToList();
                    table.DeleteAllOnSubmit(deleteTable);
                    // The deletes are submitted before the bulk copy, so the copied rows do not
                    // meet old rows with the same primary keys.
                    this.SafeSubmit();

                    SqlConnection toDb = this.m_DatabaseConnection;
                    SqlCommand copyCommand = new SqlCommand("SELECT * FROM " + m_InternalTableName, fromDb);
                    SqlDataReader myReader = copyCommand.ExecuteReader();
                    // SqlBulkCopy writes straight to the server, outside the DataContext, and uses
                    // m_CopyTransaction.
                    using (SqlBulkCopy myBulkCopy = new SqlBulkCopy(toDb, SqlBulkCopyOptions.Default, m_CopyTransaction))
                    {
                        try
                        {
                            myBulkCopy.DestinationTableName = this.m_InternalTableName;
                            myBulkCopy.WriteToServer(myReader);
                        }
                        catch (Exception ex)
                        {
                            // The new exception keeps only the original message text, not the
                            // inner exception.
                            throw new Exception("Error in Copy" + Environment.NewLine + ex.Message);
                        }
                        finally
                        {
                            // The reader is closed whether the copy succeeds or fails.
                            myReader.Close();
                        }
                    }

                    // The old context's identity cache still holds entities for rows that were
                    // replaced outside it, so a fresh context and freshly built compiled queries
                    // are used from here on.
                    this.m_dataBase = new DataContext(this.m_DatabaseConnection);
                    this.m_compiledGetValueQuery = null;
                    this.m_CompiledFreqQuery = null;
                }
            }
        }

        /// <summary>
        /// Replaces every row in the table with the given entries and submits them; each dictionary
        /// key becomes that row's Index.
        /// </summary>
        private void Copy(Dictionary<int, DoublyFlatnessCalRow> values)
        {
            lock (this.m_DatabaseConnection)
            {
                // The raw DELETE bypasses the DataContext's change tracking, so the context is
                // recreated right after it and the compiled queries are reset.
                m_dataBase.ExecuteCommand("DELETE FROM " + this.m_InternalTableName);
                this.m_dataBase = new DataContext(this.m_DatabaseConnection);
                this.m_compiledGetValueQuery = null;
                this.m_CompiledFreqQuery = null;
                var table = this.m_dataBase.GetTable<DoublyFlatnessCalTable>();
                foreach (KeyValuePair<int, DoublyFlatnessCalRow> kvp in values)
                {
                    DoublyFlatnessCalTable calFile = new DoublyFlatnessCalTable();
                    calFile.Index = kvp.Key;
                    calFile.AlignmentTime = kvp.Value.AlignmentTime;
                    calFile.CenterFreq = kvp.Value.CenterFreq;
                    calFile.DeltaCenter = kvp.Value.DeltaCenter;
                    calFile.CenterGain = kvp.Value.CenterGain;
                    calFile.DeltaPeak = kvp.Value.DeltaPeak;
                    calFile.PeakGain = kvp.Value.PeakGain;
                    calFile.Ripple = kvp.Value.Ripple;
                    calFile.Band = kvp.Value.Band;

                    table.InsertOnSubmit(calFile);
                }

                // Submits the inserts; an empty dictionary leaves an empty table.
                SafeSubmit();
            }
        }

        /// <summary>
        /// Raises ItemChanged once for each row in the database table; rows held only in
        /// m_pendingAdds are not reported.
        /// </summary>
        private void NotifyAll()
        {
            List<DoublyFlatnessCalTable> values;
            // The query is only built here; it runs at ToList, inside the lock.
            var temp = m_dataBase.GetTable<DoublyFlatnessCalTable>().Select(calfile => calfile);
            lock (m_DatabaseConnection)
            {
                //Retreive the entire table from the database
                values = temp.ToList();
            }

            // Events fire after the connection lock is released.
            foreach (var value in values)
            {
                // The conversion drops Index, so the index is passed to SendItemChanged
                // separately.
                DoublyFlatnessCalRow cast = (DoublyFlatnessCalRow)value; //explicit cast.
                this.SendItemChanged(value.Index, cast);
            }
        }

        /// <summary>
        /// Database indices come first, then pending keys. The list is not de-duplicated, so with
        /// the Index-and-Band key an index stored for two bands appears twice.
        /// </summary>
        private List<int> GetIndices()
        {
            List<int> retVal;

            var table = this.m_dataBase.GetTable<DoublyFlatnessCalTable>();
            lock (this.m_DatabaseConnection)
            {
                retVal = table.Select(calFile => calFile.Index).ToList();
            }

            // ToList snapshots the pending entries before they are added to the result.
            this.m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));

            return retVal;
        }

        /// <summary>
        /// Keys every row by its (CenterFreq, Band) pair; ToDictionary and Add each throw
        /// ArgumentException when two rows share a pair, whether they come from the database or
        /// from pending rows.
        /// </summary>
        private Dictionary<Tuple<double, int>, DoublyFlatnessCalRow> GetEntireTableByFreq()
        {
            var temp = m_dataBase.GetTable<DoublyFlatnessCalTable>().Select(calFile => calFile);
            Dictionary<Tuple<double, int>, DoublyFlatnessCalRow> retVal;
            lock (this.m_DatabaseConnection)
            {
                //Retreive the entire table from the database
                retVal = temp.ToDictionary(
                                    k => new Tuple<double, int>(k.CenterFreq, k.Band),
                                    v => (DoublyFlatnessCalRow)v);
            }

            // Pending rows are merged in after the database rows, as in every other read.
            foreach (var row in this.m_pendingAdds.Values)
            {
                retVal.Add(new Tuple<double, int>(row.CenterFreq, row.Band), row);
            }

            return retVal;
        }

        /// <summary>
        /// Returned as object so a caller using the reflected MethodInfo needs no generic type.
        /// </summary>
        private object GetInternalTable()
        {
            return this.m_dataBase.GetTable<DoublyFlatnessCalTable>();
        }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        private void SendItemChanged(int index, DoublyFlatnessCalRow value)
        {
            if (ItemChanged != null)
            {
                ItemChanged(this, new DoublyFlatnessCalFileChangedEventArgs(index, value));
            }
        }
    }

}
