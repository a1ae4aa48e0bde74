/*
 * Stores tail calibration values through an Entity Framework ObjectContext (AlignDataEntities). A
 * master TailData row is identified by six settings: two bypass flags, two attenuation values and
 * two preamp-low flags. Each master owns TailDataValue rows keyed by an integer index. Public
 * methods take m_Lock, return early when m_NoDirectAccess is set, and call Initialize to build the
 * connection and context on first use. Master rows are found first by a cached compiled database
 * query, then among entities added to the context but not yet saved. Changes stay in the context
 * until Update saves them, and Refresh or CopyFromDb rebuilds the context, dropping anything
 * unsaved.
 */
using System.Data.Entity.Core.EntityClient;
using System.Data.Linq.Mapping;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System;
using System.Data;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Either field can be null. Refresh and NotifyListeners pass two nulls to mean the whole table
    /// changed, and ClearPendingAdds passes a master with a null value.
    /// </summary>
    public class TailDataCalFileChangedEventArgs
    {
        public TailData MasterRow;
        public TailDataValue ChangedRow;
        public TailDataCalFileChangedEventArgs(TailData master, TailDataValue changed)
        {
            MasterRow = master;
            ChangedRow = changed;
        }
    }

    /// <summary>
    /// A master row matches only when all six values are equal to its columns.
    /// </summary>
    public class TailDataParameters
    {
        public bool EAttenBypass1;
        public bool PreampLow1;
        public bool EAttenBypass2;
        public bool PreampLow2;
        public int EAtten1;
        public int EAtten2;
        public TailDataParameters(bool eAttenBypass1, int eAtten1, bool preampLow1, bool eAttenBypass2, int eAtten2, bool preampLow2)
        {
            this.EAttenBypass1 = eAttenBypass1;
            this.EAtten1 = eAtten1;
            this.PreampLow1 = preampLow1;
            this.EAttenBypass2 = eAttenBypass2;
            this.EAtten2 = eAtten2;
            this.PreampLow2 = preampLow2;
        }
    };

    public class TailDataCalFile : BaseEfCalFile
    {
        public delegate void ItemChangedEventHandler(object sender, TailDataCalFileChangedEventArgs e);

        public event ItemChangedEventHandler ItemChanged;

        private EntityConnection m_Connection;

        /// <summary>
        /// Replaced by RefreshContext. Entities read through an older context are not tracked by
        /// the new one.
        /// </summary>
        private AlignDataEntities m_Context;

        /// <summary>
        /// Cached compiled lookup of a master row. RefreshContext sets it back to null.
        /// </summary>
        private Func<AlignDataEntities, TailDataParameters, TailData> m_GetMasterRowQuery;

        public TailDataCalFile()
        {
        }

        public override void Refresh()
        {
            lock (m_Lock)
            {
                if (m_NoDirectAccess)
                {
                    return;
                }

                this.Initialize();

                // The new context drops every unsaved edit and added row, and listeners then get
                // one event with two nulls.
                RefreshContext();

                this.SendItemChanged(null, null);

            }
        }

        public override void Update()
        {
            lock (m_Lock)
            {
                if (m_NoDirectAccess)
                {
                    return;
                }
                Initialize();
                // The only public path in this class that saves pending context changes.
                SafeSubmit(m_Context, m_Context.TailDatas);
            }
        }

        public void SetTailDataValue(TailDataParameters parameters, int index, double value)
        {
            lock (m_Lock)
            {
                if (m_NoDirectAccess)
                {
                    return;
                }

                this.Initialize();

                // Called without returnNullIfNotFound, so a missing master is created in the
                // context. For example, parameters (true, 10, false, false, 0, true) with no
                // stored match add a new TailData in the Added state.
                TailData tailRow = GetMasterRow(parameters);

                TailDataValue valRow = null;

                var matches = from r in tailRow.TailDataValues
                              where r.Index == index
                              select r;

                // No value with this index means a new TailDataValue is attached to the master.
                // Otherwise the first match is overwritten. For example, index 3 and value -1.5
                // either add a row or replace the old value of index 3.
                if (matches.Count() == 0)
                {
                    valRow = new TailDataValue();

                    valRow.Index = index;
                    tailRow.TailDataValues.Add(valRow);
                }
                else
                {
                    valRow = matches.First();
                }

                valRow.Value = value;

                // Nothing is saved here. The value sits in the context until Update runs.
                SendItemChanged(tailRow, valRow);
            }
        }

        public double GetValue(TailDataParameters parameters, int index)
        {
            lock (m_Lock)
            {
                if (m_NoDirectAccess)
                {
                    return double.NaN;
                }
                this.Initialize();

                // Passing true means a read never creates a master row.
                TailData tailRow = GetMasterRow(parameters, true);

                IQueryable<double> matches = null;

                if (tailRow != null)
                {
                    matches = from r in tailRow.TailDataValues.AsQueryable()
                              where r.Index == index
                              select r.Value;
                }

                // NaN is returned when there is no master, no value with this index, or more than
                // one.
                if (matches != null && matches.Count() == 1)
                {
                    return matches.First();
                }

                return double.NaN;
            }
        }

        public TailDataValue[] GetValues(TailDataParameters param)
        {
            lock (m_Lock)
            {
                if (m_NoDirectAccess)
                {
                    return null;
                }
                this.Initialize();

                TailData tailRow = GetMasterRow(param, true);

                if (tailRow != null)
                {
                    // The array is new, but its elements are the context's tracked entities.
                    // Editing them changes what Update saves.
                    return tailRow.TailDataValues.ToArray();
                }
                return null;
            }
        }

        /// <summary>
        /// Initialize also stores a handle to this method as the Blank handle.
        /// </summary>
        public void DefaultFile()
        {
            lock (m_Lock)
            {
                this.Initialize();

                if (m_NoDirectAccess)
                {
                    return;
                }
                // Values are deleted before their masters, and SafeSubmit then writes both
                // deletions.
                foreach (TailDataValue value in m_Context.TailDataValues)
                {
                    m_Context.DeleteObject(value);
                }

                foreach (TailData data in m_Context.TailDatas)
                {
                    m_Context.DeleteObject(data);
                }

                SafeSubmit(m_Context, m_Context.TailDatas);
            }
        }

        protected override void Initialize()
        {
            if (! m_Initialized)
            {
                m_Connection = new EntityConnection(EntityConnectionString);

                m_Context = new AlignDataEntities(m_Connection);

                // Handles are looked up by method name. A rename makes GetMethod return null for
                // that handle.
                m_GetInternalTableGenericMethod = typeof(TailDataCalFile).GetMethod("GetEntireTable", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_NotifyAllGenericMethod = typeof(TailDataCalFile).GetMethod("NotifyListeners", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_AddNewIndexesGenericMethod = typeof(TailDataCalFile).GetMethod("AddIndices", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_CopyGenericMethod = typeof(TailDataCalFile).GetMethod("CopyFromDb", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // This lookup omits NonPublic, so it can only find a public DefaultFile.
                m_BlankGenericMethod = typeof(TailDataCalFile).GetMethod("DefaultFile", BindingFlags.Public | BindingFlags.Instance);
                
                m_Initialized = true;
            }
        }

        protected override bool ValidItemChangedHandler()
        {
            return ItemChanged != null;
        }
        
        protected override void ClearPendingAdds()
        {

            // The entities are listed before any is deleted: deleting an added parent detaches its
            // added values, whose entries can then no longer be read.
            foreach (TailData data in
                (from x in m_Context.ObjectStateManager.GetObjectStateEntries(EntityState.Added).Select(x => x.Entity)
                where x is TailData
                select x).ToList())
            {
                this.m_Context.DeleteObject(data);
                // Only added TailData masters are removed. A TailDataValue added under an already
                // saved master stays in the Added state.
                this.SendItemChanged(data, null);
            }
        }

        private void NotifyListeners()
        {
            this.SendItemChanged(null, null);
        }

        private Object GetEntireTable()
        {
            Object retValue = null;

            lock (m_DatabaseConnection)
            {
                // Which table is returned depends on FileName. Any name other than the two checked
                // gives null.
                if (this.FileName == "TailData")
                {
                    retValue = m_Context.TailDatas.ToList();
                }
                else if (this.FileName == "TailDataValues")
                {
                    retValue = m_Context.TailDataValues.ToList();
                }
            }
            
            return retValue;
        }

        /// <summary>
        /// Values go straight into the context through SetTailDataValue, so there is nothing held
        /// outside it to add.
        /// </summary>
        private void AddIndices()
        {
        }

        private TailData GetMasterRow(TailDataParameters parameters, bool returnNullIfNotFound = false)
        {

            TailData tailRow = null;

            // The compiled query reads the database and does not see masters that were added to
            // the context but not yet saved. Those are searched next.
            tailRow = GetCompiledQuery()(m_Context, parameters);

            if (tailRow == null)
            {
                var matches = from rows in m_Context.ObjectStateManager.GetObjectStateEntries(EntityState.Added).Select(x => x.Entity).OfType<TailData>()
                              where (rows.EAttenBypass1 == parameters.EAttenBypass1
                              && rows.EAtten1 == parameters.EAtten1
                              && rows.PreampLow1 == parameters.PreampLow1
                              && rows.EAttenBypass2 == parameters.EAttenBypass2
                              && rows.EAtten2 == parameters.EAtten2
                              && rows.PreampLow2 == parameters.PreampLow2)
                              select rows;

                if (matches.Count() != 0)
                {
                    tailRow = matches.First();
                }
                else
                {
                    if (returnNullIfNotFound)
                    {
                        tailRow = null;
                    }
                    else
                    {
                        // A master created here is in the Added state, so the next lookup with the
                        // same parameters finds it through the ObjectStateManager branch.
                        tailRow = AddMasterRow(parameters);
                    }
                }
            }


            return tailRow;
        }

        /// <summary>
        /// This replaces the whole local tables with the rows from fromDb. Local rows are deleted
        /// and saved first, then the source tables of the same names (TailData and its
        /// TailDataValues) are bulk copied in, and the context is rebuilt.
        /// </summary>
        private void CopyFromDb(SqlConnection fromDb)
        {
            lock (m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    // Values are deleted before masters, and both deletions are saved before any
                    // source data is read.
                    m_Context.TailDataValues.ToList().ForEach(row =>
                    {
                        this.m_Context.DeleteObject(row);
                    });

                    m_Context.TailDatas.ToList().ForEach(row =>
                    {
                        this.m_Context.DeleteObject(row);
                    });

                    m_Context.SaveChanges();

                    // TailData is copied first, so parent rows already exist when the values that
                    // point at them are written.
                    foreach (string table in new[] { "TailData", "TailDataValues" })
                    {
                        SqlCommand selectCommand = new SqlCommand("SELECT * FROM " + table, fromDb);
                        SqlDataReader reader = selectCommand.ExecuteReader();

                        // The source's IDs are kept, so the copied values still point at their parents.
                        using (SqlBulkCopy copy = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.KeepIdentity, m_CopyTransaction))
                        {
                            try
                            {
                                copy.DestinationTableName = table;
                                copy.WriteToServer(reader);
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
                    }

                    // The old context still tracks the deleted entities, so it is rebuilt before
                    // the copied rows are read.
                    this.RefreshContext();
                }
            }
        }

        private void SendItemChanged(TailData masterRow, TailDataValue valueRow)
        {
            if (this.ItemChanged != null)
            {
                ItemChanged(this, new TailDataCalFileChangedEventArgs(masterRow, valueRow));
            }
        }

        /// <summary>
        /// Built once per context and rebuilt after each RefreshContext.
        /// </summary>
        private Func<AlignDataEntities, TailDataParameters, TailData> GetCompiledQuery()
        {
            if (m_GetMasterRowQuery == null)
            {
                m_GetMasterRowQuery = GetTempCompiledQuery();
                return m_GetMasterRowQuery;
            }

            return m_GetMasterRowQuery;
        }

        private Func<AlignDataEntities, TailDataParameters, TailData> GetTempCompiledQuery()
        {
            // Include loads the master's TailDataValues along with it. FirstOrDefault yields null
            // when no row matches, which sends GetMasterRow to its search of added entities.
            return CompiledQuery.Compile<AlignDataEntities, TailDataParameters, TailData>(
                (context, parameters) => context.TailDatas.Include("TailDataValues")
                    .Where(rows => rows.EAttenBypass1 == parameters.EAttenBypass1
                        && rows.EAtten1 == parameters.EAtten1
                        && rows.PreampLow1 == parameters.PreampLow1
                        && rows.EAttenBypass2 == parameters.EAttenBypass2
                        && rows.EAtten2 == parameters.EAtten2
                        && rows.PreampLow2 == parameters.PreampLow2)
                    .FirstOrDefault());
        }
        private TailData AddMasterRow(TailDataParameters param)
        {
            TailData newRow = new TailData();

            newRow.EAttenBypass1 = param.EAttenBypass1;
            newRow.EAtten1 = param.EAtten1;
            newRow.PreampLow1 = param.PreampLow1;
            newRow.EAttenBypass2 = param.EAttenBypass2;
            newRow.EAtten2 = param.EAtten2;
            newRow.PreampLow2 = param.PreampLow2;

            // AddObject leaves the row in the Added state. It is saved only by a later Update.
            m_Context.TailDatas.AddObject(newRow);

            return newRow;
        }

        private void RefreshContext()
        {
            // With direct access off, the existing context and cached query are kept.
            if (m_NoDirectAccess)
            {
                return;
            }

            m_Context = new AlignDataEntities(m_Connection);
            // Cleared so the next lookup compiles against the new context.
            m_GetMasterRowQuery = null;
        }
    }
}
