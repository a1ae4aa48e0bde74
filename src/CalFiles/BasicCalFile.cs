using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.SqlClient;
using System.Data.Linq;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Reflection;
using System.Data.Linq.Mapping;
using System.Collections;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// This class represents a calibration file where values are indexed by an integer.
    /// Calibration values are indexed by Int32 (integer) for all calibration files except
    /// symmetric input and output return loss correction. SSR cal uses integer value but starting with May 2013
    /// shows up as a discontinuous value in frequency space. 
    /// </summary>
    public class BasicCalFile : BaseCalFile
    {
        /// <summary>
        /// Marker value for a row that should be discarded rather than used as a correction.
        /// </summary>
        public const double ROW_DISCARD_CAL_VALUE = -99999.0;
        string m_InternalTableName;
        MethodInfo m_GetValueGenericMethod;
        MethodInfo m_SetValueGenericMethod;
        MethodInfo m_SetRangeGenericMethod;
        MethodInfo m_GetIndicesGenericMethod;
        MethodInfo m_GetEntireTableGenericMethod;
        MethodInfo m_CopyDictionaryGenericMethod;
        /// <summary>
        /// Rows added by SetValue or SetRange with addRow that are not in the database yet. Reads,
        /// writes and Indices also consult this map, and AddNewIndexes moves them into the
        /// DataContext as inserts.
        /// </summary>
        Dictionary<int, double> m_pendingAdds;
        /// <summary>
        /// Shared by all instances, so every generated table type lives in one dynamic module. A
        /// table name and value column are defined once in it and their type is reused.
        /// </summary>
        static AssemblyBuilder m_AssemblyBuilder;
        static ModuleBuilder m_ModuleBuilder;
        static Dictionary<string, Type> m_BuiltTypes = new Dictionary<string, Type>();
        /// <summary>
        /// ItemChanged event is invoked when an item changes in the cal file. 
        /// </summary>
        public event ItemChangedEventHandler ItemChanged;
        /// <summary>
        /// Blanked event is invoked when all the data in the cal file has been invalidated.
        /// </summary>
        public event BlankedEventHandler Blanked;

        /// <summary>
        /// Handler for the Blanked event.
        /// </summary>
        public delegate void BlankedEventHandler(object sender);

        /// <summary>
        /// Handler for the ItemChanged event.
        /// </summary>
        public delegate void ItemChangedEventHandler(object sender, CalFileChangedEventArgs e);

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public BasicCalFile()
        {
            // Starts empty, so nothing is pending until a missing index is written with addRow or
            // a pending row is updated.
            m_pendingAdds = new Dictionary<int, double>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Represents indexer to access calibration file values.
        /// </summary>
        /// <exception cref="System.IndexOutOfRangeException">
        /// Thrown if the index to get is not found in cal file.
        /// </exception>
        /// <exception cref="System.IndexOutOfRangeException">
        /// Thrown if the index to set is not found in cal file.
        /// </exception>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double this[int index]
        {
            // Missing indices come back from GetValue as NaN. This getter turns that into an
            // exception, so a row that really stores NaN also reads as missing.
            get
            {
                double tmpVal = GetValue(index);

                if (double.IsNaN(tmpVal))
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }

                return tmpVal;
            }
            set
            {
                // Never adds a row: writing an index that is neither in the table nor pending
                // throws instead of creating it.
                if (!SetValue(index, value, false))
                {
                    throw new IndexOutOfRangeException("Index was not found in the cal file");
                }

            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public List<int> Indices
        {
            get {
                // Returns null, not an empty list, when there is no database connection. Callers
                // must check for null.
                lock (m_Lock)
                {
                    if (m_DatabaseConnection != null)
                    {
                        Initialize();
                        return (List<int>)m_GetIndicesGenericMethod.Invoke(this, new object[]{});
                    }
                }
                
                return null;
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Returns NaN when the index is neither in the table nor pending. Unlike the indexer, it
        /// does not throw.
        /// </summary>
        public double GetValue(int index)
        {
            lock (m_Lock)
            {
                Initialize();

                return (double)m_GetValueGenericMethod.Invoke(this, new object[] { index });
            }
        }

        /// <summary>
        /// With addRow false this returns false for an unknown index. With addRow true the new row
        /// is only held in the pending map.
        /// </summary>
        public bool SetValue(int index, double value, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();

                return (bool)m_SetValueGenericMethod.Invoke(this, new object[] { index, value, addRow });
            }
        }

        /// <summary>
        /// values[0] maps to startIndex. For example, startIndex 10 with three values writes
        /// indices 10, 11 and 12; a stored row up to endIndex that has no value makes it throw.
        /// </summary>
        public bool SetRange(int startIndex, int endIndex, double[] values, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();

                return (bool)m_SetRangeGenericMethod.Invoke(this, new object[] { startIndex, endIndex, values, addRow });
            }
        }

        public Dictionary<int, double> GetTable()
        {
            lock (m_Lock)
            {
                Initialize();

                return (Dictionary<int, double>)m_GetEntireTableGenericMethod.Invoke(this, new object[] { });
            }
        }

        /// <summary>
        /// Replaces the whole table with the given map. Pending adds are dropped first so they
        /// cannot reappear over the copied data. DoNotify runs after the lock is released.
        /// </summary>
        public void CopyFrom(Dictionary<int, double> values)
        {
            lock (m_Lock)
            {
                Initialize();

                ClearPendingAdds();

                InTransaction(() => m_CopyDictionaryGenericMethod.Invoke(this, new object[] { values }));
            }

            DoNotify();
        }

        private Func<DataContext, int, IQueryable<T>> GetCompiledQuery<T>() where T : class, IGenericCalTable
        {
            // One compiled query is cached per instance, typed to the generated row type. Code
            // that swaps the DataContext resets it to null so it is rebuilt.
            if (m_compiledGetValueQuery == null)
            {
                var compiledQuery = CompiledQuery.Compile<DataContext, int, IQueryable<T>>(
                   (DataContext dataBase, int selectIndex) =>
                       from row in dataBase.GetTable<T>()
                       where row.Index.Equals(selectIndex)
                       select row);
                m_compiledGetValueQuery = compiledQuery;
                return compiledQuery;
            }
            else
            {
                return (Func<DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;
            }
        }

        /// <summary>
        /// Get a single value from the specified calibration.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="index"></param>
        /// <returns></returns>
        private double GetFileValue<T>(int index) where T : class, IGenericCalTable
        {

            // NaN means not found. Callers tell a missing index apart by this value.
            double retVal = double.NaN;

            // Multiple units access through one BRITEREX server may request cal file from the
            // DB simultaneously, need a lock to prevent error in DB
            lock (m_DatabaseConnection)
            {
                // Here we get the query and compile it and then execute the index select criteria through "selectIndex" 
                    foreach (T calFile in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                    {
                        retVal = calFile.Value;
                        // Index is the primary key, so at most one row can match. Only the first
                        // row is used.
                        break;
                    }
                }
                
            // try not in the DB yet, to the pending adds
            if (double.IsNaN(retVal) && m_pendingAdds.ContainsKey(index))
            {
                // Rows in the database take precedence over pending values for the same index.
                retVal = m_pendingAdds[index];
            }

            return retVal;
           
        }

        /// <summary>
        /// According to the adress we find the element and then we change the value of the element 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="index"></param>
        /// <returns></returns>
        private bool SetFileValue<T>(int index, double value, bool addRow) where T : class, IGenericCalTable, new()
        {
            bool retVal = false;

            lock (m_DatabaseConnection)
            {
                foreach (T calFile in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    // Changes only the tracked entity. Nothing reaches the database until the
                    // DataContext submits.
                    calFile.Value = value;
                    retVal = true;
                    break;
                }
            }

            if (retVal)
            {
                this.SendItemChanged(index, value);
                return true;
            }

            // try not in the DB yet, to the pending adds
            if (m_pendingAdds.ContainsKey(index))
            {
                // Remove then Add overwrites the pending value; calling Add alone would throw on
                // the existing key.
                m_pendingAdds.Remove(index);
                m_pendingAdds.Add(index, value);
                this.SendItemChanged(index, value);
                return true;
            }

            // add if it is a new index
            if (addRow)
            {
                // addRow is checked only after the database and pending lookups fail, so an
                // existing row is updated, never duplicated.
                m_pendingAdds.Add(index, value);
                this.SendItemChanged(index, value);

                return true;
            }

            return false;
        }

        private bool SetFileRange<T>(int startIndex, int endIndex, double[] values, bool addRow) where T : class, IGenericCalTable, new()
        {
            bool retVal = true;

            // found[i] corresponds to index startIndex + i.
            bool[] found = new bool[values.Length];       // Keeps track of which ones we found already in cal file
            // Stored rows are matched up to endIndex or the last value's index, whichever is later,
            // so a value past endIndex updates its row instead of queuing it again.
            int lastIndex = Math.Max(endIndex, startIndex + values.Length - 1);

            lock (m_DatabaseConnection)
            {
                var query = from calFile in m_dataBase.GetTable<T>()
                            where calFile.Index >= startIndex && calFile.Index <= lastIndex
                            select calFile;
                foreach (T calFile in query)
                {
                    // If endIndex exceeds startIndex + values.Length - 1, extra database rows fall
                    // outside the array and cause the throw below.
                    int offset = calFile.Index - startIndex;

                    // Check for problems after many updates with null updates
                    if ((offset >= 0) && (offset < values.Length))
                    {
                        calFile.Value = values[offset];
                        found[offset] = true;
                    }
                    else
                    {
                        throw new Exception("Selected index not in values array");
                    }
                }

                // Any unfound, try pending adds or add to pending adds
                for (int i = 0; i < found.Length; i++)
                {
                    if (!found[i])
                    {
                        if (m_pendingAdds.ContainsKey(i + startIndex))
                        {
                            m_pendingAdds.Remove(i + startIndex);
                            m_pendingAdds.Add(i + startIndex, values[i]);

                            this.SendItemChanged(i + startIndex, values[i]);
                        }
                        else if (addRow)
                        {
                            m_pendingAdds.Add(i + startIndex, values[i]);

                            this.SendItemChanged(i + startIndex, values[i]);
                        }
                        else
                        {
                            // A missing index without addRow is skipped. The remaining values are
                            // still applied, and the result reports false.
                            retVal = false;
                        }
                    }
                    else
                    {
                        // Rows found in the database raise their change events only in this second
                        // pass, after every row in the range has been updated.
                        this.SendItemChanged(i + startIndex, values[i]);
                    }
                }
            }

            return retVal;
        }

        private void AddNewIndexes<T>() where T : class, IGenericCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> tmpCalTable = m_dataBase.GetTable<T>();

                foreach (KeyValuePair<int, double> pendingVal in m_pendingAdds)
                {
                    T newRow = new T();

                    newRow.Index = pendingVal.Key;
                    newRow.Value = pendingVal.Value;

                    // Inserts are only queued. They reach the database on the next submit, while
                    // the pending map is cleared right away.
                    tmpCalTable.InsertOnSubmit(newRow);
                }

                m_pendingAdds.Clear();
            }
        }

        private void Blank<T>() where T : class, IGenericCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> tmpCalTable = m_dataBase.GetTable<T>();
                // The rows are materialized with ToList before the delete is queued, so deletion
                // does not run over a live query.
                IEnumerable<T> tmpCalTableList = tmpCalTable.Select(calFile => calFile).ToList();

                // Deletes are queued, not submitted. Blanked fires before the database has
                // changed.
                tmpCalTable.DeleteAllOnSubmit(tmpCalTableList);
            }

            if (Blanked != null)
            {
                Blanked(this);
            }
        }
        private void Copy<T>(SqlConnection fromDb) where T : class, IGenericCalTable
        {
            lock (m_DatabaseConnection)
            {
                // Takes the destination lock, then the source lock. Another path locking the same
                // two connections in reverse order could deadlock.
                lock (fromDb)
                {
                    // Have to delete all rows in the current
                    Table<T> tmpDestinationCalTable = m_dataBase.GetTable<T>();
                    IEnumerable<T> tmpDestinationCalTableList = tmpDestinationCalTable.Select(calFile => calFile).ToList();

                    tmpDestinationCalTable.DeleteAllOnSubmit(tmpDestinationCalTableList);
                    // Existing rows must be deleted and submitted before the bulk copy, or copied
                    // rows would collide with the primary key on Index.
                    SafeSubmit();

                    // using SqlBulkCopy to copy from one database (possibly not opened) to another
                    SqlCommand command = new SqlCommand("SELECT * FROM [" + m_InternalTableName.Replace("]", "]]") + "]", fromDb);
                    SqlDataReader reader = command.ExecuteReader();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                    {
                        try
                        {
                            // Set up the target of the copy operation
                            bulkCopy.DestinationTableName = m_InternalTableName;

                            // This is the main part and copies the whole table
                            bulkCopy.WriteToServer(reader);
                        }
                        catch (Exception e)
                        {
                            // Only the inner message is kept in the new exception; the original
                            // stack trace is lost.
                            throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }

                    // Rebuild the Data Content for the current cal file object
                    m_dataBase = new DataContext(m_DatabaseConnection);
                    m_compiledGetValueQuery = null;
                }
            }
        }

        private void Copy<T>(Dictionary<int, double> values) where T : class, IGenericCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                // Have to delete all rows in the current
                m_dataBase.ExecuteCommand("DELETE FROM [" + m_InternalTableName.Replace("]", "]]") + "]");
                m_dataBase = new DataContext(m_DatabaseConnection);
                Table<T> tmpCalTable = m_dataBase.GetTable<T>();

                foreach (KeyValuePair<int, double> item in values)
                {
                    T newRow = new T();
                    newRow.Index = item.Key;
                    newRow.Value = item.Value;

                    tmpCalTable.InsertOnSubmit(newRow);
                }

                SafeSubmit();
                // Cleared because the DataContext was replaced above.
                m_compiledGetValueQuery = null;
            }
        }

        private void NotifyAll<T>() where T : class, IGenericCalTable, new()
        {
            List<T> calValueList;
            
            var query = from calfile in m_dataBase.GetTable<T>()
                        select calfile;
            lock (m_DatabaseConnection)
            {
                // The rows are read under the lock, but events are raised after it is released, so
                // handlers run without holding the connection.
                calValueList = query.ToList<T>();
            }

            foreach(T row in calValueList)
            {
                SendItemChanged(row.Index, row.Value);
            }
        }

        private List<int> GetIndices<T>() where T : class, IGenericCalTable
        {
            List<int> retVal;
            Table<T> tmpTable = m_dataBase.GetTable<T>();
            lock (m_DatabaseConnection)
            {
                retVal = tmpTable.Select(calFile => calFile.Index).ToList();
            }
            // Pending indices are appended after the database indices. The list is not sorted and
            // has no duplicates only as long as pending keys stay absent from the table.
            m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));
            return retVal;
        }

        private Dictionary<int, double> GetEntireTable<T>() where T : class, IGenericCalTable
        {
            Table<T> tmpTable = m_dataBase.GetTable<T>();
            Dictionary<int, double> retVal;
            
            lock (m_DatabaseConnection)
            {
                // Pending adds are not included. ToDictionary would throw on a duplicate Index,
                // which the primary key prevents.
                retVal = tmpTable.Select(calFile => calFile).ToDictionary(k => k.Index, e => e.Value);
            }
            return retVal;
            
        }

        private object GetInternalTable<T>() where T : class, IGenericCalTable
        {
            return m_dataBase.GetTable<T>();
        }
        
        private void SendItemChanged(int index, double value)
        {
            if (this.ItemChanged != null)
            {
                ItemChanged(this, new CalFileChangedEventArgs(index, value));
            }
        }

        /// <summary>
        /// Runs only once per instance. Later changes to the family or value column have no effect
        /// until m_Initialized is reset.
        /// </summary>
        protected override void Initialize()
        {
            if (!m_Initialized)
            {
                // Set up data base access
                m_dataBase = new DataContext(m_DatabaseConnection);

                // Build a Cal table type.
                string connectionTableName = m_FileName + m_FileNameExtension;

                if (m_FamilyList != null && m_CurrentFamily != null)
                {
                    // A UXA request falls back to a _PXA table when only PXA exists. If neither
                    // exists, the plain name without a suffix is used.
                    if (m_CurrentFamily == "UXA" && !m_FamilyList.Contains("UXA"))
                    {
                        // In the special case where we would have wanted to find the UXA cal files, but
                        // they don't exist, see if there are PXA tables
                        if (m_FamilyList.Contains("PXA"))
                        {
                            connectionTableName = m_FileName + m_FileNameExtension + "_PXA";
                        }
                    }
                    else if (m_FamilyList.Contains(m_CurrentFamily))
                    {
                        connectionTableName = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
                    }
                }

                if (CurrentValueColumn == null)
                {
                    if (DefaultValueColumn == null || DefaultValueColumn.Equals(""))
                    {
                        // A null or empty default maps to the column named Value.
                        CurrentValueColumn = "Value";    // Original fixed schema value - no ':'
                    }
                    else
                    {
                        CurrentValueColumn = DefaultValueColumn;
                    }
                }


                // The value column must be settled before this call, because it is baked into the
                // generated type's column attribute.
                m_GenCalTableType = BuildCalTableType(connectionTableName);

                // Build methods to operate on the type.
                MethodInfo tmpMethod;

                // Get Value Method
                tmpMethod = typeof(BasicCalFile).GetMethod("GetFileValue",
                                                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_GetValueGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType); 

                // Set Value Method
                tmpMethod = typeof(BasicCalFile).GetMethod("SetFileValue",
                                                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_SetValueGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("AddNewIndexes",
                                                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_AddNewIndexesGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("Blank",
                                                             BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_BlankGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                // Copy is overloaded, so the parameter type picks the SqlConnection version.
                tmpMethod = typeof(BasicCalFile).GetMethod("Copy", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                                                             null, new Type[] { typeof(SqlConnection) }, null);
                m_CopyGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("Copy", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                                                             null, new Type[] { typeof(Dictionary<int, double>) }, null);
                m_CopyDictionaryGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("NotifyAll",
                                                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_NotifyAllGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("GetIndices",
                                                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_GetIndicesGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("GetInternalTable",
                                                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_GetInternalTableGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("SetFileRange",
                                                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_SetRangeGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                tmpMethod = typeof(BasicCalFile).GetMethod("GetEntireTable",
                                                             BindingFlags.NonPublic | BindingFlags.Instance);
                m_GetEntireTableGenericMethod = tmpMethod.MakeGenericMethod(m_GenCalTableType);

                m_Initialized = true;
            }
        }

        protected override void ClearPendingAdds()
        {
            m_pendingAdds.Clear();
        }

        protected override bool ValidItemChangedHandler()
        {
            return (this.ItemChanged != null);
        }

        /// <summary>
        /// Dynamically create a new class to represent this cal file.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Type BuildCalTableType(string tableName)
        {
            // Remember this tableNamein case of type generation changes
            m_InternalTableName = tableName;

            // represent a row in a cal file table
            string assemblyName = "GenericCalTable";
            AssemblyName assembly = new AssemblyName(assemblyName);
            // The assembly and module are created once per AppDomain and reused by every instance.
            if (m_AssemblyBuilder == null)
            {
                m_AssemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assembly, AssemblyBuilderAccess.RunAndSave);
                m_ModuleBuilder = m_AssemblyBuilder.DefineDynamicModule(assemblyName);
            }

            // DefineType rejects a duplicate name, so a table and column built before reuse their type.
            string typeName = tableName + "/" + m_CurrentValueColumn;
            if (m_BuiltTypes.ContainsKey(typeName))
            {
                return m_BuiltTypes[typeName];
            }
            TypeBuilder tb = m_ModuleBuilder.DefineType(typeName, TypeAttributes.Public);
            tb.AddInterfaceImplementation(typeof(IGenericCalTable));

            // Build the fields and properties
            PropertyBuilder propIndex = BuildFieldAndProperty(tb, "Index", typeof(int));
            PropertyBuilder propValue = BuildFieldAndProperty(tb, "Value", typeof(double));

            // Add a custom attribute defining the table
            PropertyInfo[] tableAttrProps = typeof(TableAttribute).GetProperties();

            CustomAttributeBuilder tableAttrBuilder;
            tableAttrBuilder = new CustomAttributeBuilder(typeof(TableAttribute).GetConstructor(Type.EmptyTypes),
                                                            new object[] { },                       // constructor arguments
                                                            new PropertyInfo[] { tableAttrProps[0] },        // properties
                                                            new object[] { tableName },             // values of properties
                                                            new FieldInfo[] { },                    // fields
                                                            new object[] { }                        // values of field
                                                           );

            tb.SetCustomAttribute(tableAttrBuilder);

            // Add a custom attribute defining the columns
            Type type = typeof(ColumnAttribute);
            CustomAttributeBuilder indexAttrBuilder;
            CustomAttributeBuilder valueAttrBuilder;
            indexAttrBuilder = new CustomAttributeBuilder(type.GetConstructor(Type.EmptyTypes),
                                                            new object[] { },                   // constructor arguments
                                                            new PropertyInfo[] { type.GetProperty("Storage"),
                                                                                    type.GetProperty("DbType"),
                                                                                    type.GetProperty("IsPrimaryKey")},             // properties
                                                            new object[] { "m_Index",                       // Field member variable name
                                                                            "Int NOT NULL",                 // The SQL Column type
                                                                            true },                         // IsPrimaryKey
                                                            new FieldInfo[] { },                    // fields
                                                            new object[] { }                        // values of field
                                                           );
            propIndex.SetCustomAttribute(indexAttrBuilder);

            valueAttrBuilder = new CustomAttributeBuilder(type.GetConstructor(Type.EmptyTypes),
                                                            new object[] { },                   // constructor arguments
                                                            new PropertyInfo[] { type.GetProperty("Name"), 
                                                                                    type.GetProperty("Storage"), 
                                                                                    type.GetProperty("DbType") },      // properties
                                                            new object[] { m_CurrentValueColumn, 
                                                                            "m_Value",                      // Field member variable name
                                                                            "Float NOT NULL" },             // The SQL Column type
                                                            new FieldInfo[] { },                    // fields
                                                            new object[] { }                        // values of field
                                                           );
            propValue.SetCustomAttribute(valueAttrBuilder);

            m_BuiltTypes[typeName] = tb.CreateType();
            return m_BuiltTypes[typeName];
        }

        /// <summary>
        /// Dynamically builds a property and a field for one member of the type.
        /// </summary>
        /// <param name="tb">Type for which to build the member.</param>
        /// <param name="name">Name of member.</param>
        /// <param name="fieldType">Type of field.</param>
        /// <returns></returns>
        private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
        {

            // The field name is "m_" plus the property name, which is what the Storage strings in
            // the column attributes rely on.
            FieldBuilder field = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);

            PropertyBuilder property = tb.DefineProperty(name,
                                                            PropertyAttributes.None,        // Property attributes
                                                            fieldType,                              // Property type
                                                            null);                                  // argument types

            MethodBuilder setMethod = tb.DefineMethod("set_" + name,
                                                       MethodAttributes.Public |
                                                       MethodAttributes.SpecialName |
                                                       MethodAttributes.HideBySig | 
                                                       MethodAttributes.NewSlot |
                                                       MethodAttributes.Virtual,
                                                       typeof(void),
                                                       new Type[] { fieldType });
            ILGenerator setGenerator = setMethod.GetILGenerator();
            setGenerator.Emit(OpCodes.Ldarg_0);
            setGenerator.Emit(OpCodes.Ldarg_1);
            setGenerator.Emit(OpCodes.Stfld, field);
            setGenerator.Emit(OpCodes.Ret);
            property.SetSetMethod(setMethod);
            tb.DefineMethodOverride(setMethod, typeof(IGenericCalTable).GetMethod("set_" + name));

            MethodBuilder getMethod = tb.DefineMethod("get_" + name,
                                                       MethodAttributes.Public |
                                                       MethodAttributes.SpecialName |
                                                       MethodAttributes.HideBySig | 
                                                       MethodAttributes.NewSlot |
                                                       MethodAttributes.Virtual,
                                                       fieldType,
                                                       new Type[] { });
            ILGenerator getGenerator = getMethod.GetILGenerator();
            getGenerator.Emit(OpCodes.Ldarg_0);
            getGenerator.Emit(OpCodes.Ldfld, field);
            getGenerator.Emit(OpCodes.Ret);
            property.SetGetMethod(getMethod);
            tb.DefineMethodOverride(getMethod, typeof(IGenericCalTable).GetMethod("get_" + name));

            return property;
        }

        #endregion
    }
}
