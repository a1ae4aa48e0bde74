using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;

using Agilent.SAPhysics.AlignData;
using Agilent.SAPhysics.AlignData.CalFiles;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    #region Delegates and Events

    /// <summary>
    /// Event data for one changed row of a string-indexed cal table: the text key and its new
    /// double value.
    /// </summary>
    public class StringIndexedCalFileChangedEventArgs
    {
        private string m_Index;
        private double m_Value;

        public string Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        public double Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
        
        /// <summary>
        /// Parameterless form that leaves Index null and Value 0. Callers fill the properties
        /// afterwards.
        /// </summary>
        public StringIndexedCalFileChangedEventArgs()
        {
        }
	
	    public StringIndexedCalFileChangedEventArgs(string indexIn, double valueIn)
	    {
	    	m_Index = indexIn;
		    m_Value = valueIn;
	    }
    }
    #endregion // Delegates and Events

    #region Concrete CalFile Classes
    #region StringIndexedCalFile
    /// <summary>
    /// An dynamically generated CalFile object with a string index and double value
    /// </summary>
    public class StringIndexedCalFile : BaseCalFile
    {
        #region Class Definition

        /// <summary>
        /// Delegate for the ItemChanged event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void StringIndexedItemChangedEventHandler(Object sender, StringIndexedCalFileChangedEventArgs e);

        /// <summary>
        /// Event is triggered when a value is set or a new row is added, with the Index and Value of the row.
        /// </summary>
        public event StringIndexedItemChangedEventHandler ItemChanged;

        private MethodInfo m_GetValueGenericMethod;
        private MethodInfo m_SetValueGenericMethod;
        private MethodInfo m_GetIndicesGenericMethod;

        private Dictionary<string, double> m_pendingAdds;

        /// <summary>
        /// Constructor for the StringIndexedCalFile
        /// </summary>
        public StringIndexedCalFile()
        {
            m_pendingAdds = new Dictionary<string, double>();
        }

        /// <summary>
        /// This method will get a value from the database based on the key and value index.  Because LINQ to SQL is a strongly typed framework via a template CS file from the SqlMetal and SQLDBML compile
        /// time transforms, we are forced to use Reflection to provide the required level of genericity in the implementation.  
        /// Priming the CalFile with its database connection at instantiation time triggers the act of introspecting (via Reflection) the connection to build a custom class type to solve this specific
        /// CalFiles table requirements.  At the end of the creation of a specific Type instance that has all of the necessary fields assigned to it for a typical LINQ class assignment.  Once created,
        /// LINQ can be utilized to interact with the db through LINQ queries.  
        /// The act of building the custom CalFile type is categorized by using the Reflection.Emit namespace and its various objects generate new assemblies and objects at runtime.  This approach lets
        /// each table within the database return a strongly typed CF Instance that is defined at the time the CalFile is created/initialized for access.  While this package can be built to include all of the
        /// CalFile definitions/classes at compile time, the compile costs, particularly in the designer were very costly.  Additionally, given that CalFiles although widely used, are not as heavily used as our other
        /// Data objects, using reflection will not be nearly as painful as constructing them a the beginning.
        /// 
        /// We are using the Reflection Emit technique so we can define the objects required throughout the system as Runtime Types.  We view the performance require to build all of these objects dynamically at 
        /// runtime as acceptable (since it is only performed once for every CalFile object instance).  The runtime is not as severe for the creation of the calFile dymamic objects as we thought it would be.
        /// </summary>
        /// <param name="index">the index of the value to read from the database</param>
        /// <returns></returns>
        public double GetValue(string index)
        {
            // Initialize runs inside the lock, so concurrent first calls cannot build the
            // generated type and generic methods twice.
            lock (m_Lock)
            {
                Initialize();

                // Invoke goes through the closed generic GetFileValue built in Initialize. A
                // missing key comes back as NaN, not as an exception.
                return (double)m_GetValueGenericMethod.Invoke(this, new object[] { index} );
            }
        }

        /// <summary>
        /// Updates an existing row, or replaces or adds a pending row. Returns false only when the
        /// key is unknown and addRow is false.
        /// </summary>
        public bool SetValue(string index, double value, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();

                // Invoke returns a boxed bool, which is unboxed here.
                return (bool)m_SetValueGenericMethod.Invoke(this, new object[] { index, value, addRow });
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public List<string> Indices
        {
            get
            {
                lock (m_Lock)
                {
                    // Without a connection this returns null instead of an empty list, and
                    // Initialize is never attempted. Callers must check for null.
                    if (m_DatabaseConnection != null)
                    {
                        Initialize();

                        return (List<string>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
                    }
                    else return null;
                }
            }
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// This is the core of dynamically generating all of the metadata that will be required for every CalFile object instance when we go shopping for a value 
        /// (GetFileValue) or set a value (SetFileValue).  
        /// 
        /// The method is the key to solving the problem I identified above (i.e. that I need to dynamically create and return 
        /// custom/generated cs based code for the database connection and the CalFile instance's table type and name.
        /// 
        /// After this call, all information that is required for the CalFile object instance to perform its duties from a database connection is located in the m_GenCalTable in the form
        /// of the generic type we have just built here. 
        /// </summary>
        protected override void Initialize()
        {
            //Reinitialize every time we create a new instance
            if (!m_Initialized)
            {
                //Connect to the Database
                m_dataBase = new DataContext(m_DatabaseConnection);

                // Table name is file name plus extension. With a listed current family it becomes,
                // for example, "A" + "B" + "_" + "C" = "AB_C".
                string tableName = m_FileName + m_FileNameExtension;

                if (FamilyList != null && CurrentFamily != null && FamilyList.Contains(CurrentFamily))
                {
                    tableName = m_FileName + m_FileNameExtension + "_" + CurrentFamily;
                }

                // The value column must be settled before BuildCalTableType, because the Value
                // column mapping is read from m_CurrentValueColumn when the type is emitted. An
                // empty DefaultValueColumn falls back to "Value".
                if (CurrentValueColumn == null)
                {
                    if (DefaultValueColumn == null || DefaultValueColumn.Equals(""))
                        CurrentValueColumn = "Value";
                    else
                        CurrentValueColumn = DefaultValueColumn;
                }
                //Inject the CalFile's table type into the custom generic framework
                m_GenCalTableType = BuildCalTableType(tableName);

                // We need a specific version of the GeFileValue function which is based on the generated type associated with the CalFile.  Our generated type is dynamically created on ALL CalFiles and we need a 
                // dedicated method on this object instance to call to get our value
                // the method we will use is the generic on that we are provided 
                MethodInfo mi = typeof(StringIndexedCalFile).GetMethod("GetFileValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // we are only using the generic type in the runtime as the return type.  it must be an IStringIndexedCalTable because this method 
                // know nothing about anything but the IStringIndexedCalTable object
                // so we will provide this reflected information to invoke the method with the new generic type we have just created as the generic type invokation
                m_GetValueGenericMethod = mi.MakeGenericMethod(m_GenCalTableType);

                // we need a specific version of SetValues function which is based on the generated type associated with the CalFile.  Our generated type is dynamically created on
                // ALL CalFiles and we need a dedicated method on this object instance to call to set our value
                // the method we will use is the generic one that we are provided
                MethodInfo set_Values_mi = typeof(StringIndexedCalFile).GetMethod("SetFileValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // we are only using the generic type in the runtime as the return type.  It must be an IStringIndexedCalTable because this method know
                // know anything but the IStringIndexedCalTable object
                // so we will provide this reflected information to invoke the method with the new generic type we have jsut created as the generic type invokation
                m_SetValueGenericMethod = set_Values_mi.MakeGenericMethod(m_GenCalTableType);

                // All of these lookups match private methods by their string names, so renaming
                // any of those generic methods makes GetMethod return null and the next line
                // throw.
                MethodInfo add_mi = typeof(StringIndexedCalFile).GetMethod("AddNewIndexes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                m_AddNewIndexesGenericMethod = add_mi.MakeGenericMethod(m_GenCalTableType);

                // we need a specific version of Copy function which is based on the generated type associated with the CalFile.  Our generated type is dynamically
                // created on ALL CalFiles and we need a dedicated method on this object instance to copy data from our connection to parameter connection
                // the method we will use is the generic one that we are provided
                MethodInfo c = typeof(StringIndexedCalFile).GetMethod("Copy", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(SqlConnection)}, null);

                // Copy is overloaded. The SqlConnection parameter type selects the
                // database-to-database version and not the dictionary version.
                m_CopyGenericMethod = c.MakeGenericMethod(m_GenCalTableType);

                // we need a specific version of NotifyAll function which is based on the generated type associated with the CalFile.  Our generated type i dynamically created
                // on ALL CalFiles and we need a dedicated method on this object type to notify all observers, so this object instance can "publish" to subscribed listeners, typically
                // driver/FW
                // the method we will user is the generic one that we are provided
                MethodInfo notify_mi = typeof(StringIndexedCalFile).GetMethod("NotifyAll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                m_NotifyAllGenericMethod = notify_mi.MakeGenericMethod(m_GenCalTableType);

                // we need a specific version of the GetIndices function which is based on the generated type associated with the CalFile.  Our generated type is dynamically
                // created on ALL CalFiles and we need a dedicated method on this object instance to get the list of Indices.
                // the method we will use is the generic one that we as provided 

                MethodInfo index_mi = typeof(StringIndexedCalFile).GetMethod("GetIndices", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                m_GetIndicesGenericMethod = index_mi.MakeGenericMethod(m_GenCalTableType);

                // we need a specific verions of the GetInternalTable function which is based on the generated type associated with the CalFile.  Our generated type is dynamically
                // created on ALL CalFiles and we need a dedicated method on this object instnace to get an internal representation of the datbase so we can define new Databases during the
                // cal copy process
                MethodInfo it_mi = typeof(StringIndexedCalFile).GetMethod("GetInternalTable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                m_GetInternalTableGenericMethod = it_mi.MakeGenericMethod(m_GenCalTableType);

                MethodInfo blank_mi = typeof(StringIndexedCalFile).GetMethod("Blank", BindingFlags.NonPublic | BindingFlags.Instance);

                m_BlankGenericMethod = blank_mi.MakeGenericMethod(m_GenCalTableType);

                // Set last, so an exception part way through leaves the instance uninitialized and
                // the next call rebuilds everything.
                m_Initialized = true;
            }
        }

        protected override void ClearPendingAdds()
        {
            // Drops rows that were never inserted. No ItemChanged event is raised for them.
            m_pendingAdds.Clear();
        }

        protected override bool ValidItemChangedHandler()
        {
            return (ItemChanged != null);
        }

        /// <summary>
        /// GetFileValue uses the new generic interface type derived dynamically for the CalFile.  Derivied from IStringIndexedCalTable, it contains the exact methods needed to serve as a proxy object for the underlying
        /// row access of any indexed table within the specific database in question.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="index"></param>
        /// <returns></returns>
        private double GetFileValue<T>(string index) where T : class, IStringIndexedCalTable
        {

            // NaN is the "not found" marker. A key with no database row and no pending entry
            // returns NaN.
            double retVal = Double.NaN;

            lock (m_DatabaseConnection)
            {
                // The linq statement was rewritten as a compiled statement to improve response to the application
                foreach (T calFile in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    // Only the first matching row is read. Duplicate keys beyond the first are
                    // ignored.
                    retVal = calFile.Value;
                    break;
                }
            }

            // Pending adds are consulted only when the database gave NaN. A database row therefore
            // takes precedence over a pending value with the same key.
            if (Double.IsNaN(retVal) && m_pendingAdds.ContainsKey(index))
            {
                retVal = m_pendingAdds[index];
            }

            return retVal;
        }

        /// <summary>
        /// setFileValue uses the new generic interface type derived dynamically for the CalFile.  Derivied from IStringIndexedCalTable, it contains the exact methods needed to serve as a proxy object for the underlying
        /// row access of any indexed table within the specific database in question.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <param name="addRow"></param>
        /// <returns></returns>
        private bool SetFileValue<T>(string index, double value, bool addRow) where T : class, IStringIndexedCalTable, new()
        {

            // Changes to an existing row are only tracked by the DataContext here. They reach the
            // database only when SubmitChanges is called elsewhere.
            bool bItemFound = false;

            lock (m_DatabaseConnection)
            {
                // The linq statement was rewritten as a compiled statement to improve response to the application
                foreach (T calFile in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    calFile.Value = value;
                    bItemFound = true;
                    break;
                }
            }

            // The event is raised outside the database lock, so handlers may call back into this
            // object without holding m_DatabaseConnection.
            if (bItemFound)
            {
                // notify of value change.
                SendItemChanged(index, value);
                return true;
            }

            // Remove followed by Add replaces the value. Calling Add alone on an existing key
            // would throw.
            if (m_pendingAdds.ContainsKey(index)) // replace old value
            {
                m_pendingAdds.Remove(index);
                m_pendingAdds.Add(index, value);
                SendItemChanged(index, value);
                return true;
            }

            // A key is queued only when it was not found in the database, so pending keys and
            // database keys do not overlap at the time of the add.
            if (addRow)
            {
                // Add pending addition.
                m_pendingAdds.Add(index, value);

                // notify of value change.
                SendItemChanged(index, value);
                return true;
            }

            // Key absent and addRow false: nothing changes and no event is raised.
            return false;
        }

        /// <summary>
        /// Add any pending adds that were cached earlier (need the new generic type as well--because the CalTable variable needs to be initialized)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private void AddNewIndexes<T>() where T : class, IStringIndexedCalTable, new()
        {
            // Queues inserts for every pending row and then empties the cache. Nothing is written
            // until the DataContext is submitted.
            lock (m_DatabaseConnection)
            {
                // Add pending additions.
                Table<T> calTable = m_dataBase.GetTable<T>();
                foreach (KeyValuePair<string, double> kvp in m_pendingAdds)
                {
                    T calFile = new T();
                    calFile.Index = kvp.Key;
                    calFile.Value = kvp.Value;
                    calTable.InsertOnSubmit(calFile);
                }

                // Once cleared, GetFileValue can no longer find these keys through the cache. They
                // are visible only through the change tracker and database after submit.
                m_pendingAdds.Clear();
            }
        }

        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        private void Blank<T>() where T : class, IStringIndexedCalTable, new()
        {
            lock (m_DatabaseConnection)
            {
                Table<T> calTable = m_dataBase.GetTable<T>();
                calTable.DeleteAllOnSubmit(calTable.Select(calFile => calFile).ToList());
            }
        }

        /// <summary>
        /// Copy the database contents from another database
        /// </summary>
        /// <typeparam name="T">Custom type</typeparam>
        /// <param name="fromDb">Original database</param>
        private void Copy<T>(SqlConnection fromDb) where T : class, IStringIndexedCalTable
        {
            // Locks are always taken in the order own connection, then source connection.
            lock (m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    Table<T> calTable = m_dataBase.GetTable<T>();

                    // Delete all existing rows
                    foreach (T calFile in calTable.Select(calFile => calFile))
                    {
                        calTable.DeleteOnSubmit(calFile);
                    }

                    // The deletes are submitted first, so the source rows cannot collide with the
                    // old primary keys in the same batch.
                    m_dataBase.SubmitChanges();

                    // Get rows from parameter database
                    using (DataContext db = new DataContext(fromDb))
                    {
                        foreach (T calFile in db.GetTable<T>().Select(calFile => calFile))
                        {
                            calTable.InsertOnSubmit(calFile);
                        }
                    }

                    // Both submits run in the copy's transaction, so a failure here leaves the
                    // table as it was.
                    m_dataBase.SubmitChanges();
                }
            }

        }

        /// <summary>
        /// Copy new values directly to the member m_CalTable. 
        /// Used mainly as a work-around for copying duplicate rows.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="values"></param>
        private void Copy<T>(Dictionary<string, double> values) where T : class, IStringIndexedCalTable, new()
        {
            // Replaces the whole table with the given dictionary in one SubmitChanges. Dictionary
            // keys are unique, so no duplicate Index is inserted.
            lock (m_DatabaseConnection)
            {
                // Delete all existing rows
                Table<T> calTable = m_dataBase.GetTable<T>();
                // ToList materializes the rows before the deletes are queued.
                IEnumerable<T> toDelete = calTable.Select(calFile => calFile).ToList();
                calTable.DeleteAllOnSubmit(toDelete);

                foreach (var row in values)
                {
                    T calFile = new T();

                    calFile.Index = row.Key;
                    calFile.Value = row.Value;
                    calTable.InsertOnSubmit(calFile);
                }

                m_dataBase.SubmitChanges();
            }
        }

        /// <summary>
        /// Notify any observers of all current values
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private void NotifyAll<T>() where T : class, IStringIndexedCalTable, new()
        {
            // The query is only defined here. It executes in ToList under the lock.
            IQueryable<T> qry = m_dataBase.GetTable<T>().Select(calfile => calfile);

            List<T> retVal;
            lock (m_DatabaseConnection)
            {
                retVal = qry.ToList();
            }

            // Events are raised after the lock is released, one per stored row. Pending adds are
            // not included.
            foreach (T val in retVal)
            {
                SendItemChanged(val.Index, val.Value);
            }
        }

        /// <summary>
        /// Database keys come first, followed by pending keys, in dictionary order.
        /// </summary>
        private List<string> GetIndices<T>() where T : class, IStringIndexedCalTable
        {
            List<string> retVal;

            Table<T> cal_table = m_dataBase.GetTable<T>();

            lock (m_DatabaseConnection)
            {
                retVal = cal_table.Select(calFile => calFile.Index).ToList();
            }
            // ToList copies the pending entries, so the enumeration does not run over the live
            // dictionary.
            m_pendingAdds.ToList().ForEach(row => { retVal.Add(row.Key); });
            return retVal;
        }

        /// <summary>
        /// Returns the Table of T as object so non-generic callers can hold it.
        /// </summary>
        private object GetInternalTable<T>() where T : class, IStringIndexedCalTable
        {
            return m_dataBase.GetTable<T>();
        }

        /// <summary>
        /// The compiled query is built once and cached. Later calls cast the cache back, which
        /// works because T is fixed for the instance after Initialize.
        /// </summary>
        private Func<DataContext, string, IQueryable<T>> GetCompiledQuery<T>() where T : class, IStringIndexedCalTable
        {
            Func<DataContext, string, IQueryable<T>> retVal;

            if (m_compiledGetValueQuery == null)
            {
                //// Get Method Generation

                // Compiled linq to sql queries are anonymous types of Func<DataContext, parameters, returntype>.  As such, they can be built using expressions
                // both for parameters and the expressions that they are to invoke.  As such, the statement we need to build is of this type:
                // var cfQuery = 
                //    CompiledQuery.Compile(
                //        (DataContext db, string index) =>
                //         db.GetTable<T>().Where(calFile => calFile.Index.Equals(index)));

                // The DataContext contains its parameter (db) in the current context, so this will be an expression that references db
                ParameterExpression paramDB = Expression.Parameter(typeof(DataContext), "db");

                // the next paramater in our statement is param index, which also must be an expression reference
                ParameterExpression paramIndex = Expression.Parameter(typeof(string), "selectIndex");

                // to achieve the Where statement, we need to invoke the proper version of the Queryable.Where method for the input type (T), so we will reflect that method
                // we will search through the Methods enumeration on all of the DataContext to find ONLY ONE VERSION of the Where method with the following:
                //  Method name = Where
                //  IsGenericMethodDefinition
                //  IsStatic
                //  GetGenericArguments having a length of 1
                //  GetParameters having a length of 2
                //  return type of an IQueryable of the generic parameter we find
                //  Use an enumeration select to project the parameter type of each method and compare it to a compile parameter type set of:
                //      return type of an IQuerable of the generic parameter we find
                //      return type of an Expression of Func of the GenericParameter and the IQueryable return type of bool
                MethodInfo whereMethod =
                  typeof(Queryable).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly).Single(m => m.Name == "Where" &&
                     m.IsGenericMethodDefinition &&
                     m.IsStatic == true &&
                     m.GetGenericArguments().Length == 1 &&
                     m.GetParameters().Length == 2 &&
                     m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) &&
                     m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[]{
                        typeof (IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
                        typeof (Expression<>).MakeGenericType(typeof (Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))})).MakeGenericMethod(typeof(T));

                // to invoke the Where method, we need to build the expression from the above MethodInfo, and pass in the location of the Where statement in the expression (eventually via
                // a compiled query)
                // this produces the below code
                // db.GetTable<T>()

                Expression[] queryableMethodInvoke = new Expression[2];
                // build db param, which looks like this: db.GetTable<T>() where T is the generic argument we are capturing as a the input to our call
                queryableMethodInvoke[0] = Expression.Call(paramDB, typeof(DataContext).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Single(
                     m => m.Name == "GetTable" &&
                          m.IsGenericMethodDefinition &&
                          m.IsStatic == false &&
                          m.GetGenericArguments().Length == 1 &&
                          m.GetParameters().Length == 0 &&
                          m.ReturnType == typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0]) &&
                          m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { })).MakeGenericMethod(typeof(T)));

                // create a lambda for the where statement calFile => calFile.Index.Equals(index)
                // create the parameter declaration
                ParameterExpression paramClass1 = Expression.Parameter(typeof(T), "calFile");

                // create a body = compare the Index comparison invoke to ==
                queryableMethodInvoke[1] = Expression.Quote(        
                        Expression.Lambda<Func<T, bool>>(
                            // our Func is an bool applied as an argument to the lambda function
                            // we are taking the index property from the Interface
                            Expression.Call(
                                // expression of the parameter, imposing the IStringIndexedCalTable interface to be the input parameter
                                Expression.Property(paramClass1, typeof(IStringIndexedCalTable).GetMethod("get_Index")),
                                // use the string.Equals method for the index compare
                                typeof(string).GetMethod("Equals", new Type[] { typeof(string) }),
                                // add to a new paraemter a quote for the Quote call
                                    paramIndex
                                ),
                                // lambda requirement of the lambda input parameter declarations
                                new ParameterExpression[] { paramClass1 }
                            )
                        );

                // create the expression to invoke and image it as a Func<DataContext, string, IQueryable<T>>
                Func<DataContext, string, IQueryable<T>> compiledExpression =
                    CompiledQuery.Compile(
                    Expression.Lambda<Func<DataContext, string, IQueryable<T>>>(
                            // call the get table query method
                            Expression.Call(
                                // queryable must be a static method, only available on the reflection instance
                                null, whereMethod,
                            // call the method using the parameters declared on this execution body
                            queryableMethodInvoke),
                            // declare the parameters to the call
                            paramDB,
                            paramIndex));

                // return the compiled query
                retVal = compiledExpression;

                m_compiledGetValueQuery = compiledExpression;
            }
            else
            {
                // The as cast yields null if the cache was built for a different T.
                retVal = m_compiledGetValueQuery as Func<DataContext, string, IQueryable<T>>;
            }

            return retVal;
        }

        /// <summary>
        /// Handle all sending of the ItemChanged event
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        private void SendItemChanged(string index, double value)
        {
            // Handlers are invoked synchronously on the caller's thread.
            if (ItemChanged != null)
            {
                ItemChanged(this, new StringIndexedCalFileChangedEventArgs(index, value));
            }
        }


        private Type BuildCalTableType(string tableName)
        {
            // first build the dynamic assembly
            AssemblyName an = new AssemblyName("GenericCalTable");
            // Each call defines a new run-only dynamic assembly. Every initialization therefore
            // adds an assembly to the AppDomain.
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(an, AssemblyBuilderAccess.Run);

            ModuleBuilder mb = ab.DefineDynamicModule(an.Name);

            // The generated type is named after the table, so each table gets its own type.
            TypeBuilder tb = mb.DefineType(tableName, TypeAttributes.Public);

            tb.AddInterfaceImplementation(typeof(IStringIndexedCalTable));

            // add three custom attributes that were orginially in the partial classes for each table:
            //  TableAttribute(Name="tablename") - [Table(Name="someName")] -- denotes that the class can be the target of a LINQ query
            //  Row Backing store and database string data - [Column(Storage="m_Index", DbType="varchar(max) NOT NULL", IsPrimaryKey=true)]
            //  Row Backing store and database numeric data - [Column(Name=<current value column>, Storage="m_Value", DbType="Float NOT NULL")]
            PropertyBuilder pbIndex = BuildFieldAndProperty(tb, "Index", typeof(string));
            // The Value property is mapped to whichever column m_CurrentValueColumn names, so one
            // table can be read through different value columns.
            PropertyBuilder pbValue = BuildFieldAndProperty(tb, "Value", typeof(double));

            // Choose the first PropertyInfo attribute off the TableAttribute (i.e. the class name that will be found in the database
            PropertyInfo[] pis = typeof(TableAttribute).GetProperties();
            // pis[0] is assumed to be the Name property of TableAttribute. This depends on the
            // order in which reflection returns the properties.
            CustomAttributeBuilder cbTable = new CustomAttributeBuilder(
                // which constructor are we invoking
                typeof(TableAttribute).GetConstructor(Type.EmptyTypes),
                // constructor parameters, none here
                new object[] { },
                // property info (s) that we are setting, here there is only one
                new PropertyInfo[] { pis[0] },
                // property values ("property" = pis[0], so the value coresponding to that property will be the table name we pass in to the current instance of CalFile
                // we must apparently use an object because elements in an array cannot be implicitly coerced to strings (probalby the runtime learns the types of objects in the array)
                new object[] { tableName });

            tb.SetCustomAttribute(cbTable);

            // Now repat the same process for the other objects we need to set here
            // within the ColumnAttribute until 
            // Choose the first PropertyInfo attribute off the ColumnAttribute (Storage) so we can build the back a backing store for the target database table
            Type colAttType = typeof(ColumnAttribute);
            // name of the column is Index
            CustomAttributeBuilder cbIndexColAtt = new CustomAttributeBuilder(
                colAttType.GetConstructor(Type.EmptyTypes),
                new object[] { },
                // need to set the column attribute storage, database dbtype, and isPrimaryKey
                new PropertyInfo[] { colAttType.GetProperty("Storage"), colAttType.GetProperty("DbType"), colAttType.GetProperty("IsPrimaryKey") },
                new object[] { @"m_Index", @"varchar(max) NOT NULL", true });

            // Index is the primary key, so LINQ to SQL identifies and updates rows by key text.
            pbIndex.SetCustomAttribute(cbIndexColAtt);

            // name of the column is Value
            CustomAttributeBuilder cbValueColAtt = new CustomAttributeBuilder(
                colAttType.GetConstructor(Type.EmptyTypes),
                new object[] { },

                // need to set the column attribute name, storage and database dbtype
                new PropertyInfo[] { colAttType.GetProperty("Name"), colAttType.GetProperty("Storage"), colAttType.GetProperty("DbType") },
                // need to assign reasonable values to each type
                new object[] { m_CurrentValueColumn, @"m_Value", "Float NOT NULL" });
            pbValue.SetCustomAttribute(cbValueColAtt);

            return tb.CreateType();

        }

        /// <summary>
        /// Emits a private m_ field plus a get/set property pair that implements the matching
        /// IStringIndexedCalTable member.
        /// </summary>
        protected PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
        {
            // define a backing field of type type{0} and name m_{1}
            FieldBuilder fb = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);

            // build a named property with the name {0} with no attirubtes and a proper type of type{1} (no index parameters [we might be able to pass this here...]
            PropertyBuilder pb = tb.DefineProperty(name, PropertyAttributes.None, fieldType, null);

            // build a public virtual set_{0} method
            MethodBuilder set_index_B = tb.DefineMethod("set_" + name, MethodAttributes.Public |
                                                                  MethodAttributes.Virtual |
                                                                  MethodAttributes.HideBySig |
                                                                  MethodAttributes.NewSlot |
                                                                  MethodAttributes.SpecialName,
                                                                  typeof(void),
                                                                  new Type[] { fieldType });

            // Virtual and NewSlot are required for the accessors to serve as interface
            // implementations.
            ILGenerator set_index_code = set_index_B.GetILGenerator();

            // now let's name the parameters we need to set the field we need:
            // IL, the idea here is to do a IL source code equivalent of what you would see in cs.  For the following code I was expecting:
            //
            // Set_Index(string value)
            // {
            //      this.m_Index = value;
            // }

            // we need to put the 'this' pointer on the evaluation stack.  ldarg.0 does that as a pointer
            set_index_code.Emit(OpCodes.Ldarg_0);

            // now load our argument to the stack, putting it at the top.  by using ldarg.1 we are loading the 1st argument (1st is 0 in array parlance)
            set_index_code.Emit(OpCodes.Ldarg_1);

            // now store the field into the instance and discard the value from the stack
            set_index_code.Emit(OpCodes.Stfld, fb);

            // return and apply any return value to the partial method (i.e. the IL stack is empty)
            set_index_code.Emit(OpCodes.Ret);

            // associate the generated MethodBuilder with the set_{0} method
            pb.SetSetMethod(set_index_B);

            // Binds the setter explicitly to the interface member of the same name. The interface
            // must declare set_ and get_ accessors for each name passed in.
            tb.DefineMethodOverride(set_index_B, typeof(IStringIndexedCalTable).GetMethod("set_" + name));


            // build a public virtual get_{0} method
            MethodBuilder get_index_B = tb.DefineMethod("get_" + name, MethodAttributes.Public |
                                                                    MethodAttributes.Virtual |
                                                                    MethodAttributes.HideBySig |
                                                                    MethodAttributes.NewSlot |
                                                                     MethodAttributes.SpecialName,
                                                                    fieldType, new Type[] { });

            ILGenerator get_index_code = get_index_B.GetILGenerator();

            // now let's name the parameters we need to set the field we need
            // IL, the idea here is to do a IL source code equivlanet of what you would see in cs.  For the following code i was expecting
            //
            // Get_Index()
            // {
            //      return this.m_Index;
            // }

            // we need to put the 'this' pointer on the evaluation stack.  ldarg.0 does that as a pointer
            get_index_code.Emit(OpCodes.Ldarg_0);


            // now load the field value from the instance onto the stack
            get_index_code.Emit(OpCodes.Ldfld, fb);

            // The getter returns the field as is, so a new row's Value reads 0 until it is set.
            get_index_code.Emit(OpCodes.Ret);

            pb.SetGetMethod(get_index_B);
            tb.DefineMethodOverride(get_index_B, typeof(IStringIndexedCalTable).GetMethod("get_" + name));

            return pb;
        }
        #endregion // Private Methods
    }
    #endregion

    #endregion // Concrete CalFile Classes
} //namespace Agilent.SAPhysics.AlignData.CalFiles{
