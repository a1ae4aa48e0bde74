/*
 * Keeps a table of DDS LO spur rows in a SQL database through a LINQ to SQL DataContext. Each row
 * holds a low and a high DDS frequency limit, a DDS harmonic, a clock harmonic and an AvoidXOnly
 * flag, and is keyed by an integer index. Rows that are not yet in the database wait in an
 * in-memory dictionary of pending adds, and reads fall back to it. Public members take m_Lock,
 * call Initialize to build the context on first use, then hand off to private helpers that lock
 * m_DatabaseConnection. Edits stay in the context or in the pending dictionary and raise
 * ItemChanged. AddNewIndexes and the two Copy overloads move data into the table itself.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data.SqlClient;
using System.Data.Linq;

#endregion

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Initialize stores MethodInfo handles to several of this class's private methods in inherited
    /// fields, and finds them by name. Renaming any of those methods makes GetMethod return null
    /// for it.
    /// </summary>
    public class DDSLOSpurDataCalFile : BaseCalFile
    {
        #region Constructor

        public DDSLOSpurDataCalFile()
        {
            // Holds rows added through SetRow with addRow true, keyed by index, until
            // AddNewIndexes queues them for insert or ClearPendingAdds drops them.
            m_pendingAdds = new Dictionary<int, DDSStandardSpurDataCalRow>();
            // Initialize copies this into m_InternalTableName, which both Copy overloads put into
            // raw SQL as the table name.
            m_FileName = "DDSStandardSpurData";
        }
        #endregion

        #region Public Delegates
        public delegate void ItemChangedEventHandler(object sender, DDSLOSpurDataChangedEventArgs e);
        #endregion

        #region Public Events
        public event ItemChangedEventHandler ItemChanged;
        #endregion

        #region Functions

        #region Public Indexers
        /// <summary>
        /// Reads return a row from the database or, failing that, from the pending adds. GetRow
        /// returns null when neither has the index, and that null is turned into an exception here.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public DDSStandardSpurDataCalRow this[int index]
        {
            get
            {
                DDSStandardSpurDataCalRow retVal = GetRow(index);

                //if null then the index was not found and needs to throw exception
                if (retVal == null)
                {
                    throw new System.IndexOutOfRangeException("Index was not found in the cal file");
                }

                return retVal;
            }
            // The setter passes addRow false, so it can only change an index that already exists
            // in the table or among the pending adds. An unknown index throws rather than creating
            // a row.
            set
            {
                if (!SetRow(index, value, false))
                {
                    throw new System.IndexOutOfRangeException("Index was not found in the cal file");
                }
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public List<int> Indices
        {
            get
            {
                lock (this.m_Lock)//lock for thread protection, specifically the apps use Confirm a lot
                {
                    // With no connection this returns null, and Initialize is not called, because
                    // Initialize builds the DataContext from that connection.
                    if (this.m_DatabaseConnection != null)
                    {
                        //create a data context if one (or the file) does not exist:
                        this.Initialize();
                        return GetIndices();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }
        #endregion

        #region Public Functions
        //public
        public DDSStandardSpurDataCalRow GetRow(int index)
        {
            lock (this.m_Lock)//lock for thread protection, specifically the apps use Confirm a lot
            {
                //create a data context if one (or the file) does not exist:
                this.Initialize();

                //read the file, return the value
                return GetFileRow(index);
            }
        }

        /// <summary>
        /// The result is keyed by each row's high frequency limit and leaves out pending adds.
        /// </summary>
        public Dictionary<double, DDSStandardSpurDataCalRow> GetFreqIndexTable()
        {
            lock (this.m_Lock)//lock for thread protection, specifically the apps use Confirm a lot
            {
                //create a data context if one (or the file) does not exist:
                this.Initialize();

                //read the file, return the value
                return GetEntireTableByFreq();
            }
        }


        //public
        public bool SetRow(int index, DDSStandardSpurDataCalRow value, bool addRow)
        {
            // Returns false only when the index is unknown and addRow is false. In that case no
            // event is raised.
            lock (this.m_Lock)//lock for thread protection, specifically the apps use Confirm a lot
            {
                //create a data context if one (or the file) does not exist:
                this.Initialize();

                //read the file, return the value
                return SetFileRow(index, value, addRow);
            }
        }

        //public
        public void ClearAndUpdateTable()
        {
            lock (this.m_Lock)//lock for thread protection, specifically the apps use Confirm a lot
            {
                //create a data context if one (or the file) does not exist:
                this.Initialize();

                // An empty dictionary makes Copy delete every row and insert none, so the table
                // ends up empty. Pending adds are left as they are.
                Copy(new Dictionary<int, DDSStandardSpurDataCalRow>());
            }
            // Runs after the lock is released.
            DoNotify();
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Runs its body once per instance. Later calls do nothing until m_Initialized is cleared.
        /// </summary>
        protected override void Initialize()
        {
            //always check data context:
            if (!this.m_Initialized)
            {
                m_dataBase = new System.Data.Linq.DataContext(this.m_DatabaseConnection);
                m_InternalTableName = m_FileName;

                // "Value" is used only when no column name was set beforehand.
                if ( CurrentValueColumn == null )
                {
                    CurrentValueColumn = "Value";
                }
                m_GenCalTableType = typeof(DDSStandardSpurDataCalTable);
                m_AddNewIndexesGenericMethod = typeof(DDSLOSpurDataCalFile).GetMethod("AddNewIndexes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Two Copy overloads exist, so the SqlConnection parameter type is given to pick
                // one. A lookup by name alone would be ambiguous.
                m_CopyGenericMethod = typeof(DDSLOSpurDataCalFile).GetMethod("Copy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(SqlConnection) }, null);
                m_NotifyAllGenericMethod = typeof(DDSLOSpurDataCalFile).GetMethod("NotifyAll", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                m_GetInternalTableGenericMethod = typeof(DDSLOSpurDataCalFile).GetMethod("GetInternalTable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Blank is generic, so it is closed over the row table type here before the handle
                // is stored.
                m_BlankGenericMethod = typeof(DDSLOSpurDataCalFile).GetMethod("Blank", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);

                this.m_Initialized = true;
            }

        }

        /// <summary>
        /// Discards the pending rows without writing them anywhere.
        /// </summary>
        protected override void ClearPendingAdds()
        {
            m_pendingAdds.Clear();
        }

        protected override bool ValidItemChangedHandler()
        {
            if (this.ItemChanged != null)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Built once and cached in m_compiledGetValueQuery. Both Copy overloads reset the cache to
        /// null after they create a new DataContext. The cast assumes the cache was built for the
        /// same T, and this class only uses DDSStandardSpurDataCalTable.
        /// </summary>
        private Func<System.Data.Linq.DataContext, int, IQueryable<T>> GetCompiledQuery<T>() where T : DDSStandardSpurDataCalTable
        {
            if (m_compiledGetValueQuery == null)
            {
                m_compiledGetValueQuery = CompiledQuery.Compile((System.Data.Linq.DataContext dataContext, int index) =>
                    from calFile in dataContext.GetTable<T>()
                                        where calFile.Index.Equals(index)
                                        select calFile);
            }

            return (Func<System.Data.Linq.DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;
        }

        //private
        private DDSStandardSpurDataCalRow GetFileRow(int index)
        {
            DDSStandardSpurDataCalRow retVal = null;

            // If the index exists both in the table and among the pending adds, the table row
            // wins, because the pending dictionary is read only when no table row is found.
            lock (this.m_DatabaseConnection)
            {
                var queryResult = GetCompiledQuery<DDSStandardSpurDataCalTable>().Invoke(m_dataBase, index);

                foreach (DDSStandardSpurDataCalTable row in queryResult)
                {
                    // Copies the five column values into a new row object. Editing the returned
                    // row does not change the context.
                    retVal = new DDSStandardSpurDataCalRow( row.SpurLoLimitDdsFreq, row.SpurHiLimitDdsFreq, row.SpurDdsHarm, row.SpurClkHarm, row.AvoidXOnly);
                    break;
                }
            }

            if (retVal == null)
            {
                //then check the pending ones (that are not yet in the DB)
                if (m_pendingAdds.ContainsKey(index))
                {
                    retVal = m_pendingAdds[index];
                }
            }

            return retVal;
        }

        //private
        private bool SetFileRow(int index, DDSStandardSpurDataCalRow valueRow, bool addRow)
        {
            bool updated = false;

            lock (this.m_DatabaseConnection)
            {
                var queryResult = GetCompiledQuery<DDSStandardSpurDataCalTable>().Invoke(m_dataBase, index);

                // Only the first match is changed. The new values stay on the tracked entity and
                // are not submitted here.
                foreach (DDSStandardSpurDataCalTable row in queryResult)
                {
                    row.SpurLoLimitDdsFreq = valueRow.SpurLoLimitDdsFreq;
                    row.SpurHiLimitDdsFreq = valueRow.SpurHiLimitDdsFreq;
                    row.SpurDdsHarm = valueRow.SpurDdsHarm;
                    row.SpurClkHarm = valueRow.SpurClkHarm;
                    row.AvoidXOnly = valueRow.AvoidXOnly;

                    updated = true;

                    break;
                }
            }

            if (updated)
            {
                //notify
                SendItemChanged(index, valueRow);

                return true;
            }
            else
            {
                //then check the pending ones (that are not yet in the DB)
                if (m_pendingAdds.ContainsKey(index))
                {
                    // Replaces the pending entry for this index. Add alone would throw, because
                    // the key already exists.
                    m_pendingAdds.Remove(index);
                    m_pendingAdds.Add(index, valueRow);

                    //notify
                    SendItemChanged(index, valueRow);

                    return true;
                }
                else
                {
                    if (addRow)
                    {
                        // The row is only held in memory. It reaches the table after AddNewIndexes
                        // queues it and the context's changes are submitted.
                        m_pendingAdds.Add(index, valueRow);

                        //notify
                        SendItemChanged(index, valueRow);

                        return true;
                    }
                }
            }
            return false;
        }

        //private
        private void AddNewIndexes()
        {
            lock (this.m_DatabaseConnection)
            {
                System.Data.Linq.Table<DDSStandardSpurDataCalTable> calTbl = m_dataBase.GetTable<DDSStandardSpurDataCalTable>();

                // Each pending row is queued with InsertOnSubmit but not submitted here. Until a
                // submit runs, these rows are in neither m_pendingAdds nor the database query
                // results that GetFileRow reads.
                foreach (KeyValuePair<int, DDSStandardSpurDataCalRow> dataToAdd in m_pendingAdds)
                {
                    DDSStandardSpurDataCalTable addToDb = new DDSStandardSpurDataCalTable();
                    addToDb.Index = dataToAdd.Key;
                    addToDb.SpurLoLimitDdsFreq = dataToAdd.Value.SpurLoLimitDdsFreq;
                    addToDb.SpurHiLimitDdsFreq = dataToAdd.Value.SpurHiLimitDdsFreq;
                    addToDb.SpurDdsHarm = dataToAdd.Value.SpurDdsHarm;
                    addToDb.SpurClkHarm = dataToAdd.Value.SpurClkHarm;
                    addToDb.AvoidXOnly = dataToAdd.Value.AvoidXOnly;
                    calTbl.InsertOnSubmit(addToDb);
                }
                m_pendingAdds.Clear();
            }
        }

        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        private void Blank<T>() where T : DDSStandardSpurDataCalTable
        {
            lock (this.m_DatabaseConnection)
            {
                System.Data.Linq.Table<T> calTbl = m_dataBase.GetTable<T>();
                // ToList reads every row before the deletes are queued. Nothing is sent to the
                // database by this method.
                calTbl.DeleteAllOnSubmit((from calFile in calTbl select calFile).ToList());
            }
        }

        private void Copy(SqlConnection fromDb)
        {
            lock (this.m_DatabaseConnection)//lock for thread protection, specifically the apps use Confirm a lot
            {
                lock (fromDb)//lock for thread protection, specifically the apps use Confirm a lot
                {
                    //delete all
                    var calTbl = m_dataBase.GetTable<DDSStandardSpurDataCalTable>();
                    // The local rows are deleted through the current context and handed to
                    // SafeSubmit before the bulk copy starts, so the copied rows land after the
                    // old ones are gone.
                    var rows = (from calFile in calTbl select calFile).ToList();
                    calTbl.DeleteAllOnSubmit(rows);
                    SafeSubmit();

                    // Reads the source table with the same name as the local one. With no column
                    // mappings set, SqlBulkCopy matches source and destination columns by
                    // position.
                    System.Data.SqlClient.SqlCommand command = new SqlCommand("SELECT * FROM " + m_InternalTableName,
                                                                               fromDb);
                    SqlDataReader reader = command.ExecuteReader();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(this.m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                    {
                        try
                        {
                            bulkCopy.DestinationTableName = m_InternalTableName;
                            bulkCopy.WriteToServer(reader);
                        }
                        catch (Exception e)
                        {
                            // Only the original message is kept. The original exception is not
                            // attached as the inner exception.
                            throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }

                    // The old context may still hold entities for the deleted rows, so a fresh one
                    // is created. The compiled query is rebuilt on its next use.
                    this.m_dataBase = new System.Data.Linq.DataContext(this.m_DatabaseConnection);
                    m_compiledGetValueQuery = null;
                } //end lock
            } //end lock
        }

        //LINQ version of Copy using linear SubmitChanges method per row instead of bulk copy
        private void Copy(Dictionary<int, DDSStandardSpurDataCalRow> values)
        {
            lock (this.m_DatabaseConnection)
            {
                // Deletes through raw SQL, which the current context does not track. That is why
                // the context is replaced right after.
                this.m_dataBase.ExecuteCommand("DELETE FROM " + m_InternalTableName);
                this.m_dataBase = new System.Data.Linq.DataContext(this.m_DatabaseConnection);
                 m_compiledGetValueQuery = null;

                System.Data.Linq.Table<DDSStandardSpurDataCalTable> calTbl = m_dataBase.GetTable<DDSStandardSpurDataCalTable>();
                foreach (KeyValuePair<int, DDSStandardSpurDataCalRow> dataToAdd in values)
                {
                    DDSStandardSpurDataCalTable addToDb = new DDSStandardSpurDataCalTable();
                    addToDb.Index = dataToAdd.Key;
                    addToDb.SpurLoLimitDdsFreq = dataToAdd.Value.SpurLoLimitDdsFreq;
                    addToDb.SpurHiLimitDdsFreq = dataToAdd.Value.SpurHiLimitDdsFreq;
                    addToDb.SpurDdsHarm = dataToAdd.Value.SpurDdsHarm;
                    addToDb.SpurClkHarm = dataToAdd.Value.SpurClkHarm;
                    addToDb.AvoidXOnly = dataToAdd.Value.AvoidXOnly;
                    calTbl.InsertOnSubmit(addToDb);
                }
                // All inserts go out in one submit after the loop, so an empty dictionary only
                // leaves the table empty.
                SafeSubmit();
            }
        }

        //private
        private void NotifyAll()
        {
            bool locked = false;

            try
            {
                IQueryable<DDSStandardSpurDataCalTable> allData = from calfile in this.m_dataBase.GetTable<DDSStandardSpurDataCalTable>() select calfile;

                // Passing locked by ref lets the finally block release the monitor only when it
                // was actually taken.
                System.Threading.Monitor.Enter(this.m_DatabaseConnection, ref locked);
                // The query is deferred, so the database is read here, under the connection lock.
                List<DDSStandardSpurDataCalTable> databaseRows = allData.ToList();
                System.Threading.Monitor.Exit(this.m_DatabaseConnection);
                locked = false;

                // Events are raised after the lock is released. Any exception, including one
                // thrown by a handler, ends the loop quietly, and the remaining rows get no event.
                foreach (DDSStandardSpurDataCalTable databaseRow in databaseRows)
                {
                    DDSStandardSpurDataCalRow changeRow = (DDSStandardSpurDataCalRow)databaseRow;
                    SendItemChanged(databaseRow.Index, changeRow);
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (locked)
                {
                    System.Threading.Monitor.Exit(this.m_DatabaseConnection);
                }
            }
        }

        //private
        private List<int> GetIndices()
        {
            List<int> retVal;

            System.Data.Linq.Table<DDSStandardSpurDataCalTable> calTbl = m_dataBase.GetTable<DDSStandardSpurDataCalTable>();

            lock (this.m_DatabaseConnection)
            {
                retVal = (from calFile in calTbl select calFile.Index).ToList();
            }

            // Pending indices come after the table indices, in dictionary order. For example,
            // table indices 1 and 2 plus pending index 7 give the list 1, 2, 7.
            m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));

            return retVal;
        }

        private Dictionary<double, DDSStandardSpurDataCalRow> GetEntireTableByFreq()
        {
            System.Data.Linq.Table<DDSStandardSpurDataCalTable> calTbl = m_dataBase.GetTable<DDSStandardSpurDataCalTable>();

            //This function does NOT use the pendings.  It is looking for row(s) that straddle a specific frequency 
            //either in the table, or not at all.  The pendings are useless in this search; they must be entered into
            //the table for them to be useful.
            lock (this.m_DatabaseConnection)
            {
                // Two rows with the same high limit make ToDictionary throw, because the high
                // limit is the key.
                return (from calFile in calTbl select calFile).ToDictionary(k => k.SpurHiLimitDdsFreq, e => (DDSStandardSpurDataCalRow)e);
            }
        }

        #endregion

        //private
        private void SendItemChanged(int index, DDSStandardSpurDataCalRow value)
        {
            // Called while m_Lock is held, from SetRow and ClearAndUpdateTable. Handlers therefore
            // run inside that lock.
            if (this.ItemChanged != null)
            {
                this.ItemChanged(this, new DDSLOSpurDataChangedEventArgs(index, value));
            }
        }

        /// <summary>
        /// Returned as object so the base class can use it through the MethodInfo handle stored in
        /// Initialize.
        /// </summary>
        private object GetInternalTable()
        {
            return m_dataBase.GetTable<DDSStandardSpurDataCalTable>();
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Set in Initialize from m_FileName. It is concatenated directly into the DELETE and
        /// SELECT statements.
        /// </summary>
        private string m_InternalTableName;
        private System.Collections.Generic.Dictionary<int, DDSStandardSpurDataCalRow> m_pendingAdds;

        #endregion
    }
}
