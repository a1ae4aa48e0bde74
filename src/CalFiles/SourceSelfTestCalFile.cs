/*
 * Keeps a table of self-test limits, frequencies and text settings, keyed by integer index, in a
 * SQL database through LINQ to SQL. The row type is emitted at run time with Reflection.Emit
 * because the table name depends on file name, extension and family. Initialize builds that type
 * and closes each private generic worker over it. The public members then call those workers by
 * reflection under m_Lock, and most workers also lock the connection around database access. Rows
 * that SetRow adds with addRow set wait in m_pendingAdds and are visible to reads and Indices at
 * once; they become inserts only when AddNewIndexes queues them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Data.SqlClient;
using System.Data.Linq;
using Agilent.SAPhysics.AlignData;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Reads and replaces state it does not declare, such as the connection, lock, DataContext and
    /// initialization flag, which it inherits from BaseCalFile.
    /// </summary>
    public class SourceSelfTestCalFile : BaseCalFile
    {
        #region Constructors

        /// <summary>
        /// Declares every non-key column of the emitted table with its CLR type. BuildCalTableType
        /// turns each entry into a mapped property, so each name must also be a property on
        /// ISourceSelfTestCalTable. GetFileRow, SetFileRow, AddNewIndexes and NotifyAll copy the
        /// columns field by field, so they need the same column as well.
        /// </summary>
        public SourceSelfTestCalFile()
        {
            this.m_pendingAdds = new Dictionary<int, CalRow>();
            this.m_TableColumns = new Dictionary<string, Type>();
            m_TableColumns.Add("LowerLimit", typeof(Nullable<Double>));
            m_TableColumns.Add("UpperLimit", typeof(Nullable<Double>));
            m_TableColumns.Add("Frequency", typeof(Nullable<Double>));
            m_TableColumns.Add("LpfFrequency", typeof(Nullable<Double>));
            m_TableColumns.Add("DetectionNode", typeof(String));
            m_TableColumns.Add("TestFrequencyList", typeof(String));
            m_TableColumns.Add("Variables", typeof(String));
        }

        #endregion

        /// <summary>
        /// Full table name chosen by Initialize; Copy uses it both to read from the source
        /// connection and as the bulk-copy destination.
        /// </summary>
        private string m_InternalTableName;
        /// <summary>
        /// Rows added by SetRow with addRow true and not yet queued for insert, keyed by index;
        /// GetFileRow and GetIndices read them, while AddNewIndexes and ClearPendingAdds empty it.
        /// </summary>
        private Dictionary<Int32, CalRow> m_pendingAdds;
        /// <summary>
        /// Column name to CLR type; the printed type name decides the SQL DbType in
        /// BuildCalTableType.
        /// </summary>
        private Dictionary<string, Type> m_TableColumns;
        /// <summary>
        /// These three hold worker methods closed over the emitted row type and stay null until
        /// Initialize runs.
        /// </summary>
        private System.Reflection.MethodInfo m_GetRowGenericMethod;
        private System.Reflection.MethodInfo m_SetRowGenericMethod;
        private System.Reflection.MethodInfo m_GetIndicesGenericMethod;

        #region Public

        /// <summary>
        /// Raised with the index and new row after each successful SetRow, and once per stored row
        /// by NotifyAll.
        /// </summary>
        public event ItemChangedEventHandler ItemChanged;

        /// <summary>
        /// The getter throws when neither the database nor m_pendingAdds holds the index. The
        /// setter passes addRow false, so it can only replace an existing or pending row and throws
        /// otherwise; creating a row takes SetRow with addRow true.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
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
                if (!SetRow(index, value, false))
                    throw new System.IndexOutOfRangeException("Index was not found in the cal file");
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public List<Int32> Indices
        {
            get
            {
                // Returns null when no connection is set; otherwise lists database indices
                // followed by pending ones.
                lock (m_Lock) 
                {
                    if (m_DatabaseConnection != null)
                    {
                        this.Initialize();
                        return (List<Int32>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });                       
                    }
                    return null;
                }
            }
        }
       
        #endregion

        #region Public Methods

        /// <summary>
        /// Unlike the indexer, reports a missing index by returning a CalRow whose RowFound is
        /// false instead of throwing.
        /// </summary>
        public CalRow GetRow(Int32 index)
        {
            lock (m_Lock) 
            {
                this.Initialize(); //must make sure to call this every time
                // The call goes through reflection because the row type argument exists only after
                // Initialize has emitted it.
                return (CalRow) m_GetRowGenericMethod.Invoke(this, new object[] { index });
            }
        }
      
        /// <summary>
        /// Returns true when a stored or pending row was replaced, or when a new pending row was
        /// added because addRow was true; false only when the index is absent and addRow is false.
        /// </summary>
        public bool SetRow(Int32 index, CalRow value, bool addRow)
        {
            lock (m_Lock) 
            {
                this.Initialize(); //must make sure to call this every time
                return (bool) m_SetRowGenericMethod.Invoke(this, new object[] { index, value, addRow });
            }
        }

        #endregion 

        /// <summary>
        /// Discards queued rows without writing them to the database.
        /// </summary>
        protected override void ClearPendingAdds()
        {
            this.m_pendingAdds.Clear();
        }

        /// <summary>
        /// True when at least one handler is subscribed to ItemChanged.
        /// </summary>
        protected override bool ValidItemChangedHandler()
        {
            return (ItemChanged != null);
        }

        /// <summary>
        /// Does its work only while m_Initialized is false and then sets the flag, so the
        /// DataContext, emitted type and closed methods are built once and reused while the flag
        /// stays set.
        /// </summary>
        protected override void Initialize() 
        { 
            if(!this.m_Initialized)
            {
                this.m_dataBase = new System.Data.Linq.DataContext(this.m_DatabaseConnection);

                // For example, with file name SelfTest, extension Cal and current family X listed
                // in m_FamilyList, the table is SelfTestCal_X; if the family is null or not
                // listed, the name stays SelfTestCal.
                string tableName = this.m_FileName + this.m_FileNameExtension;
                if ((m_FamilyList != null) && (m_CurrentFamily != null) && m_FamilyList.Contains(m_CurrentFamily))
                     tableName = this.m_FileName + this.m_FileNameExtension + '_' + m_CurrentFamily;

                m_InternalTableName = tableName;

                // Every worker below is closed over this type, so it must exist before any
                // MakeGenericMethod call.
                m_GenCalTableType = BuildCalTableType(tableName);
                // Each lookup finds a method on this class by name and binding flags and closes it
                // over the emitted type; if a worker is renamed, GetMethod returns null and the
                // line fails here.
                this.m_GetRowGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("GetFileRow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                this.m_SetRowGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("SetFileRow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                this.m_GetIndicesGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("GetIndices", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                this.m_AddNewIndexesGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("AddNewIndexes", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                this.m_GetInternalTableGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("GetInternalTable", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                this.m_NotifyAllGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("NotifyAll", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                // Copy is selected by its single SqlConnection parameter, picking that overload by
                // signature.
                m_CopyGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("Copy", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(System.Data.SqlClient.SqlConnection) }, null).MakeGenericMethod(m_GenCalTableType);
                this.m_BlankGenericMethod = typeof(SourceSelfTestCalFile).GetMethod("Blank", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).MakeGenericMethod(m_GenCalTableType);
                    
                this.m_Initialized = true;                
            }
        }               

        #region Private Methods

        /// <summary>
        /// Builds and caches, in m_compiledGetValueQuery, a compiled query for the rows whose Index
        /// equals the given value. The cache is not keyed by T, so it fits only while every call
        /// uses the same emitted type; Copy clears it.
        /// </summary>
        private Func<DataContext, Int32, IQueryable<T>> GetCompiledQuery<T>() where T : class, ISourceSelfTestCalTable
        {
            // Queries are translated into delegates that take a DataContext as an argument.
            if(this.m_compiledGetValueQuery == null) 
            {
                // These two parameters become the inputs of the compiled delegate: the DataContext
                // to query and the index to match.
                var db = Expression.Parameter(typeof(DataContext), "db");
                var selectIndex = Expression.Parameter(typeof(Int32), "selectIndex");

                // Picks the Queryable.Where overload whose predicate is Expression<Func<T, bool>>,
                // excluding the one whose predicate also takes the element position, then closes
                // it over T.
                var whereMethod = typeof(System.Linq.Queryable).GetMethods()
                    .Single(m => m.Name == "Where" 
                        && m.IsGenericMethodDefinition 
                        && m.IsStatic == true
                        && m.GetGenericArguments().Length == 1
                        && m.GetParameters().Length == 2
                        && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])
                        && m.GetParameters().Select(p => p.ParameterType)
                            .SequenceEqual(
                                new Type[] {
                                    typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                    typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))
                                }
                                )
                        ).MakeGenericMethod(typeof(T));                                      

                // This is an interesting use of an expression.  Using the column attributes, the calTable will be built
                // at run-time. So, it would be difficult to access the Index field when building a method.  The expression
                // takes care of this.
                var calFile = System.Linq.Expressions.Expression.Parameter(typeof(T), "calFile");

                // db => db.GetTable<T>().Where(calFile => calFile.Index.Equals(selectIndex))
                this.m_compiledGetValueQuery =
                    CompiledQuery.Compile<DataContext, Int32, IQueryable<T>>(
                    Expression.Lambda<Func<DataContext, Int32, IQueryable<T>>>(
                        Expression.Call(
                            null,
                            whereMethod,
                            new Expression[]{
                                Expression.Call(
                                    db, 
                                    typeof(DataContext).GetMethods()
                                        .Single(m => m.Name == "GetTable" 
                                            && m.IsGenericMethodDefinition 
                                            && m.IsStatic == false
                                            && m.GetGenericArguments().Length == 1
                                            && m.GetParameters().Length == 0
                                            && m.ReturnType == typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0])
                                            && m.GetParameters().Select(p => p.ParameterType)
                                                .SequenceEqual(new Type[] { })
                                        ).MakeGenericMethod(typeof(T)),
                                    new Expression[]{}
                                ),
                                Expression.Quote(
                                    Expression.Lambda<Func<T, bool>>(
                                        Expression.Call(
                                            Expression.Property(calFile, typeof(ISourceSelfTestCalTable).GetMethod("get_Index", new Type[] { })),                                            
                                            typeof(Int32).GetMethod("Equals", new Type[] { typeof(Int32) }), 
                                            new Expression[] { selectIndex }
                                        ),
                                        calFile
                                    )
                                )
                            }
                        ),
                        db, 
                        selectIndex
                    )
                );
            }

            // The field is stored untyped, so the cached delegate is cast back to its typed form
            // on return.
            return (Func<DataContext, Int32, IQueryable<T>>)this.m_compiledGetValueQuery;            
        }                      

        /// <summary>
        /// Starts from an empty CalRow so that RowFound stays false when nothing matches. Only the
        /// first matching database row is used, and a pending row is consulted only when the
        /// database has none.
        /// </summary>
        private CalRow GetFileRow<T>(Int32 index) where T : class, ISourceSelfTestCalTable
        {
                CalRow value = new CalRow();

                lock (this.m_DatabaseConnection)
                {
                    // Runs under the same connection lock taken by the other workers, so their
                    // database access does not overlap.
                    IQueryable<T> linqCalFileQuery = GetCompiledQuery<T>().Invoke(m_dataBase, index);
                    foreach (T linqCalValue in linqCalFileQuery)
                    {
                        value = new CalRow(linqCalValue.LowerLimit, linqCalValue.UpperLimit, linqCalValue.Frequency, linqCalValue.LpfFrequency, linqCalValue.DetectionNode, linqCalValue.TestFrequencyList, linqCalValue.Variables);
                        break;
                    }
                }

                if (!value.RowFound && this.m_pendingAdds.ContainsKey(index))
                {
                    value = this.m_pendingAdds[index];
                }

                return value;
        }

        /// <summary>
        /// Changes to a stored row are made on the entity tracked by m_dataBase. Nothing here
        /// submits them, so they reach the database only when the context's changes are submitted.
        /// </summary>
        private bool SetFileRow<T>(int index, CalRow valueRow, bool addRow) where T : class, ISourceSelfTestCalTable, new()
        {
            
            bool itemChanged = false;

            lock (this.m_DatabaseConnection)
            {
                IQueryable<T> linqCalFileQuery = GetCompiledQuery<T>().Invoke(m_dataBase, index);
                foreach (T linqCalFileValue in linqCalFileQuery)
                {
                    linqCalFileValue.LowerLimit = valueRow.LowerLimit;
                    linqCalFileValue.UpperLimit = valueRow.UpperLimit;
                    linqCalFileValue.Frequency = valueRow.Frequency;
                    linqCalFileValue.LpfFrequency = valueRow.LpfFrequency;
                    linqCalFileValue.DetectionNode = valueRow.DetectionNode;
                    linqCalFileValue.TestFrequencyList = valueRow.TestFrequencyList;
                    linqCalFileValue.Variables = valueRow.Variables;
                    itemChanged = true;
                    break;
                }
            }

            // ItemChanged fires after the lock is released, for stored and pending rows alike.
            if (itemChanged)
            {
                SendItemChanged(index, valueRow);
                return true;
            }
            else
            {
                // An existing pending row is replaced even when addRow is false, so pending rows
                // take updates the same way stored ones do.
                if (this.m_pendingAdds.ContainsKey(index))
                {
                    this.m_pendingAdds.Remove(index);
                    this.m_pendingAdds.Add(index, valueRow);
                    SendItemChanged(index, valueRow);
                    return true;
                }
                else if (addRow == true)
                {
                     // Reached only when the index is neither stored nor pending, so Add cannot
                     // meet a duplicate key here.
                     this.m_pendingAdds.Add(index, valueRow);
                     SendItemChanged(index, valueRow);
                     return true;
                }
            }

            return false;
        }
       
        /// <summary>
        /// Queues one insert per pending row on the table, then empties m_pendingAdds; the rows are
        /// written when the DataContext changes are submitted.
        /// </summary>
        private void AddNewIndexes<T>() where T : class, ISourceSelfTestCalTable, new()
        {
                lock (this.m_DatabaseConnection) 
                { 
                    Table<T> dataTable = m_dataBase.GetTable<T>();
                    foreach (KeyValuePair<Int32, CalRow> pendingValue in m_pendingAdds)
                    {
                        T newLinqRow = new T();
                        newLinqRow.Index = pendingValue.Key;
                        newLinqRow.LowerLimit = pendingValue.Value.LowerLimit;
                        newLinqRow.UpperLimit = pendingValue.Value.UpperLimit;
                        newLinqRow.Frequency = pendingValue.Value.Frequency;
                        newLinqRow.LpfFrequency = pendingValue.Value.LpfFrequency;
                        newLinqRow.DetectionNode = pendingValue.Value.DetectionNode;
                        newLinqRow.TestFrequencyList = pendingValue.Value.TestFrequencyList;
                        newLinqRow.Variables = pendingValue.Value.Variables;
                        dataTable.InsertOnSubmit(newLinqRow);
                    }
                    m_pendingAdds.Clear();
                }
        }

        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        private void Blank<T>() where T : class, ISourceSelfTestCalTable, new()
        {
                // Loads every row into a list and queues each for deletion; the deletes take
                // effect when the context's changes are submitted.
                lock (m_DatabaseConnection)
                {
                    Table<T> linqTable = m_dataBase.GetTable<T>();
                    linqTable.DeleteAllOnSubmit(linqTable.Select(calFile => calFile).ToList());
                }
        }

        /// <summary>
        /// Replaces this table's contents with the same-named table read from fromDb. Existing rows
        /// are deleted and submitted first, then the source rows are bulk copied inside
        /// m_CopyTransaction.
        /// </summary>
        private void Copy<T>(System.Data.SqlClient.SqlConnection fromDb) where T : class, ISourceSelfTestCalTable
        {
                lock (m_DatabaseConnection) 
                {                    
                    lock (fromDb)
                    {
                        Table<T> linqTable = m_dataBase.GetTable<T>();
                        IEnumerable<T> oldLinqData = linqTable.Select(calFile => calFile).ToList();
                        linqTable.DeleteAllOnSubmit(oldLinqData);
                        SafeSubmit();
                        // Each dot-separated part is bracketed with any closing bracket doubled,
                        // so dbo.My]Tab becomes [dbo].[My]]Tab].
                        string quotedTableName = String.Join(".", m_InternalTableName.Split('.').Select(part => "[" + part.Replace("]", "]]") + "]").ToArray());
                        System.Data.SqlClient.SqlCommand aCommand = new SqlCommand("SELECT * FROM " + quotedTableName, fromDb);
                        System.Data.SqlClient.SqlDataReader aReader = aCommand.ExecuteReader();
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                        {
                            try
                            {
                                bulkCopy.DestinationTableName = m_InternalTableName;
                                bulkCopy.WriteToServer(aReader);
                            }
                            catch (Exception ex)
                            {
                                // Any bulk-copy failure is rethrown as a plain Exception that
                                // carries only the original message.
                                throw new Exception("Error in Copy" + Environment.NewLine + ex.Message);
                            }
                            finally
                            {                                
                                // The reader is closed whether or not the copy succeeded.
                                aReader.Close();
                            }
                        }

                        // The bulk copy bypasses the DataContext, so a fresh context is made and
                        // no entity tracked before the copy, the deleted ones included, carries
                        // over.
                        m_dataBase = new System.Data.Linq.DataContext(m_DatabaseConnection);
                    }
                    // Clears the cached compiled query so the next GetCompiledQuery call rebuilds
                    // it.
                    this.m_compiledGetValueQuery = null;
                }
        }
       
        /// <summary>
        /// Copies all stored rows into a list under the lock, then raises ItemChanged for each one
        /// outside it; pending rows are not included.
        /// </summary>
        private void NotifyAll<T>() where T : class, ISourceSelfTestCalTable, new()
        {
                List<T> linqCalFile;
                lock (this.m_DatabaseConnection)
                {
                    IQueryable<T> tableQuery = m_dataBase.GetTable<T>().Select(calFile => calFile);
                    linqCalFile = tableQuery.ToList();
                }

                foreach (T linqrow in linqCalFile)
                {
                    CalRow calFileValue = new CalRow(linqrow.LowerLimit, linqrow.UpperLimit, linqrow.Frequency, linqrow.LpfFrequency, linqrow.DetectionNode, linqrow.TestFrequencyList , linqrow.Variables);
                    SendItemChanged(linqrow.Index, calFileValue);
                }
        }
                
        /// <summary>
        /// Returns stored indices in query order, followed by pending keys in dictionary order.
        /// </summary>
        private List<Int32> GetIndices<T>() where T : class, ISourceSelfTestCalTable
        {
            List<Int32> retVal;

                Table<T> dataTable = m_dataBase.GetTable<T>();
                lock (this.m_DatabaseConnection) 
                { 
                    retVal = dataTable.Select(calFile => calFile.Index).ToList();
                }

                m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));

                return retVal;
        }

        /// <summary>
        /// Returns the live Table&lt;T&gt; typed as object, so it can pass back through a
        /// reflective Invoke.
        /// </summary>
        private object GetInternalTable<T>() where T : class, ISourceSelfTestCalTable
        {
            Table<T> table= m_dataBase.GetTable<T>();

            return table;
        }


        /// <summary>
        /// Emits a public class named after the table that implements ISourceSelfTestCalTable and
        /// carries the LINQ to SQL mapping attributes, so m_dataBase.GetTable can map it with no
        /// entity class compiled ahead of time.
        /// </summary>
        private Type BuildCalTableType(string tableName)
        {

            // Need to force the internal table, it's used later down the pipe.
            this.m_InternalTableName = tableName;

            // 1. Set up the assembly and type builders.

            AssemblyName aName = new AssemblyName("GenericCalTable");
            // A new run-only dynamic assembly is defined on each call, so each Initialize yields a
            // distinct type even for the same table name.
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(aName, AssemblyBuilderAccess.Run);
            ModuleBuilder mb = ab.DefineDynamicModule(aName.Name);

            TypeBuilder tb = mb.DefineType(tableName, TypeAttributes.Public);

            // 2. Adds the ISourceSelfTestCalTable interface to the inheritance hierarchy of the type.
            tb.AddInterfaceImplementation(typeof(ISourceSelfTestCalTable));

            // 3. Add the table attribute, using the filename.
            System.Reflection.PropertyInfo[] tableProps = typeof(System.Data.Linq.Mapping.TableAttribute).GetProperties();
            // TableAttribute is built with its parameterless constructor and one named property,
            // the first in its property list, set to tableName.
            CustomAttributeBuilder tableAttributeBuilder = new CustomAttributeBuilder(
                typeof(System.Data.Linq.Mapping.TableAttribute).GetConstructor(System.Type.EmptyTypes),
                new Object[] { },
                new[] { tableProps[0] },
                new Object[] { tableName });
            tb.SetCustomAttribute(tableAttributeBuilder);

            // 4. Add columns for the 'Index' property.

            Type lColType = typeof(System.Data.Linq.Mapping.ColumnAttribute);

            // Index is the primary key, stored in m_Index and mapped as a non-null Int column.
            PropertyBuilder propBuilder = BuildFieldAndProperty(tb, "Index", typeof(Int32));
            CustomAttributeBuilder custAttrBuilder = new CustomAttributeBuilder(
                lColType.GetConstructor(System.Type.EmptyTypes),
                new Object[] { },
                new PropertyInfo[] { lColType.GetProperty("Storage"), lColType.GetProperty("DbType"), lColType.GetProperty("IsPrimaryKey") },
                new Object[] { "m_Index", "Int NOT NULL", true });
            propBuilder.SetCustomAttribute(custAttrBuilder);


            // 5. Add the rest of the columns for the cal constants.
            foreach (String key in m_TableColumns.Keys)
            {
                // Worked example: Nullable<Double> prints as System.Nullable`1[System.Double],
                // which gives Float with no NOT NULL. String gives Varchar(500), also nullable,
                // and a plain Int32 would give Int NOT NULL.
                string type = m_TableColumns[key].ToString();
                StringBuilder dbType = new StringBuilder();
                if (type.Contains("Int"))
                    dbType.Append("Int");
                else if (type.Contains("Double"))
                    dbType.Append("Float");
                else if (type.Contains("Bool"))
                    dbType.Append("Bit");
                else if (type.Contains("String"))
                    dbType.Append("Varchar(500)");

                if (!type.Contains("Nullable") && !type.Contains("String"))
                    dbType.Append(" NOT NULL");

                propBuilder = BuildFieldAndProperty(tb, key, m_TableColumns[key]);
                // Each column maps by Name to its key, is stored in the m_ field of the same name,
                // and carries the DbType built above.
                custAttrBuilder = new CustomAttributeBuilder(
                    lColType.GetConstructor(System.Type.EmptyTypes),
                    new object[] { },
                    new PropertyInfo[] { lColType.GetProperty("Name"), lColType.GetProperty("Storage"), lColType.GetProperty("DbType") },
                    new object[] { key, "m_" + key, dbType.ToString() });
                propBuilder.SetCustomAttribute(custAttrBuilder);
            }
            return tb.CreateType();
        }

        /// <summary>
        /// Emits a private field m_ plus the name, with a public getter and setter.
        /// DefineMethodOverride binds both accessors to the interface's same-named accessors, so
        /// every name passed here must be a property on ISourceSelfTestCalTable, or GetMethod
        /// yields null and the build fails.
        /// </summary>
        private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
        {
            FieldBuilder builder = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);

            PropertyBuilder pBuilder = tb.DefineProperty(name, PropertyAttributes.None, fieldType, null);

            // The accessors are virtual so that they can implement the members of ISourceSelfTestCalTable.
            MethodBuilder setterMethod = tb.DefineMethod(
            "set_" + name,
            MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
            typeof(void),
            new Type[] { fieldType });

            ILGenerator setterIL = setterMethod.GetILGenerator();

            // Setter body: load this, load the value argument, store it into the field, return.
            setterIL.Emit(OpCodes.Ldarg_0);
            setterIL.Emit(OpCodes.Ldarg_1);
            setterIL.Emit(OpCodes.Stfld, builder);
            setterIL.Emit(OpCodes.Ret);

            pBuilder.SetSetMethod(setterMethod);

            tb.DefineMethodOverride(setterMethod, typeof(ISourceSelfTestCalTable).GetMethod("set_" + name));

            MethodBuilder getterMethod = tb.DefineMethod(
                "get_" + name,
                MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                fieldType,
                new Type[] { });

            ILGenerator getterIL = getterMethod.GetILGenerator();
            // Getter body: load this, read the field, return it.
            getterIL.Emit(OpCodes.Ldarg_0);
            getterIL.Emit(OpCodes.Ldfld, builder);
            getterIL.Emit(OpCodes.Ret);
            pBuilder.SetGetMethod(getterMethod);

            tb.DefineMethodOverride(getterMethod, typeof(ISourceSelfTestCalTable).GetMethod("get_" + name));

            return pBuilder;
        }
                      
        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        private void SendItemChanged(Int32 index, CalRow value)
        {
            if (ItemChanged != null)
                ItemChanged(this, new SourceSelfTestCalFileChangedEventArgs(index, value));
        }
     
        #endregion

        #region CalRow

        /// <summary>
        /// Detached copy of one table row plus a RowFound flag; it carries no index of its own.
        /// </summary>
        public class CalRow
        {
            /// <summary>
            /// Leaves every value null and RowFound false, the state GetFileRow returns for a
            /// missing index.
            /// </summary>
            public CalRow()
            {
            }

            /// <summary>
            /// Marks the row as found even when every value passed is null.
            /// </summary>
            public CalRow(Nullable<double> lowerLimit, Nullable<double> upperLimit,
                          Nullable<double> frequency, Nullable<double> lpfFrequency,
                          string detectionNode, string testFrequencyList, string variables)
            {
                m_RowFound = true;
                LowerLimit = lowerLimit;
                UpperLimit = upperLimit;
                Frequency = frequency;
                LpfFrequency = lpfFrequency;
                DetectionNode = detectionNode;
                TestFrequencyList = testFrequencyList;
                Variables = variables;
            }

            #region Private Variables

            private Nullable<Double> m_LowerLimit;
            private Nullable<Double> m_UpperLimit;
            private Nullable<Double> m_Frequency;
            private Nullable<Double> m_LpfFrequency;
            private Boolean m_RowFound;
            
            #endregion

            #region Public Properties
            
            #region LowerLimit

            public Nullable<Double> LowerLimit
            {
                get { return m_LowerLimit; }
                set 
                { 
                    m_LowerLimit = value;
                }
            }

            /// <summary>
            /// Unwraps LowerLimit and throws NullValueException when it holds no value; the other
            /// get methods below behave the same for their own columns.
            /// </summary>
            public Double getLowerLimit()
            {
                if (!m_LowerLimit.HasValue)
                {
                    throw new NullValueException("LowerLimit is null");
                }
                else
                {
                    return m_LowerLimit.Value;
                }
            }
            #endregion

            #region UpperLimit

            public Nullable<Double> UpperLimit
            {
                get { return m_UpperLimit; }
                set 
                { 
                    m_UpperLimit = value;
                }
            }

            public Double getUpperLimit()
            {
                if (!m_UpperLimit.HasValue)
                {
                    throw new NullValueException("UpperLimit is null");
                }
                else
                {
                    return m_UpperLimit.Value;
                }
            }
            #endregion

            #region Frequency

            public Nullable<Double> Frequency
            {
                get { return m_Frequency; }
                set
                {
                    m_Frequency = value;
                }
            }

            public Double getFrequency()
            {
                if (!m_Frequency.HasValue)
                {
                    throw new NullValueException("Frequency is null");
                }
                else
                {
                    return m_Frequency.Value;
                }
            }
            #endregion

            #region LpfFrequency

            public Nullable<Double> LpfFrequency
            {
                get { return m_LpfFrequency; }
                set
                {
                    m_LpfFrequency = value;
                }
            }

            public Double getLpfFrequency()
            {
                if (!m_LpfFrequency.HasValue)
                {
                    throw new NullValueException("LpfFrequency is null");
                }
                else
                {
                    return m_LpfFrequency.Value;
                }
            }
            #endregion

            #region DetectionNode

            public String DetectionNode{get;set;}            
            #endregion

            #region TestFrequencyList

            public String TestFrequencyList{ get; set; }
            #endregion

            #region Variables

            public String Variables{get;set;}
            #endregion

            #region RowFound

            /// <summary>
            /// Read-only, so only the choice of constructor decides it.
            /// </summary>
            public Boolean RowFound
            {
                get 
                {
                    return m_RowFound;
                }
            }
            #endregion

            #endregion Public Properties
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Handler signature for ItemChanged, which receives the index and row in
        /// SourceSelfTestCalFileChangedEventArgs.
        /// </summary>
        public delegate void ItemChangedEventHandler(object sender, SourceSelfTestCalFileChangedEventArgs e);

        #endregion
    }
}
