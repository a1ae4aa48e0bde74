using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Data;
using System.Threading;
using System.Data.Entity.Core.EntityClient;


namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Thrown if properties of the table cannot be edited anymore
    /// because the table has been initialized
    /// </summary>
    public class AlreadyInitializedException : Exception
    {
        /// <summary>
        /// Simple constructor
        /// </summary>
        public AlreadyInitializedException()
        {
        }

        /// <summary>
        /// Simple constructor, takes a message
        /// </summary>
        /// <param name="message">User specified error message</param>
        public AlreadyInitializedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Base cal file.  Contains data properties common to all cal files, as well
    /// as some shared handling of properties.  Should be inherited by all table
    /// objects.
    /// </summary>
    public abstract class BaseCalFile
    {
        // The connection to the database.  This is the connection for
        // the particular cal file, localDb, or the masterDb.
        protected SqlConnection m_DatabaseConnection;
        // A bool indicating whether anything needing initialization has been initialized.
        protected bool m_Initialized;
        // The filename (name, no directories or extension)
        protected String m_FileName;
        // Simple file extension and whether or not it's been set
        protected String m_FileNameExtension;
        // For Layout, a list of families allowed
        // For TableArray, all the array names to include
        // (comma separated)
        protected List<String> m_FamilyList;
        // For FamilyTable, the family the table will include
        // (if in a Family Table).  m_FamilyList will contain
        // the array names to include, and this specifies which in
        // particular.
        protected String m_CurrentFamily;
        // For a Table, the list of columns.
        // Column is value - the table will be zero if empty.
        protected List<String> m_ValueColumnList;
        // For a Table, the column table on this table will reference.
        protected String m_CurrentValueColumn;
        // For a Table, the list of rows.
        protected List<String> m_ValueRowList;
        // For a Table, the row this table will reference
        protected String m_CurrentValueRow;
        // The name of the default column, the last column defined
        // in the Col tab of the Excel file.
        String m_DefaultValueColumn;
        // The name of the default row, the last row defined
        // in the Row tab of the Excel file.
        String m_DefaultValueRow;
        // A string that lists hard dependencies.  Before the cal file is loaded,
        // it will check the local database to see if these exist (Local and Shipping
        // REQUIRED).  If it does not the load will fail, and the downloader
        // will download it and retry.  The string is comma delimited, with nothing
        // else outside of it.
        String m_Requires;
        // A string listing the type of file this Cal File is, ie "TimebaseAmplitude,Layout0"
        String m_FamilyRequirement;
        // Cache to avoid reflection
        protected MethodInfo m_GetInternalTableGenericMethod;
        /// <summary>
        /// These are filled by the derived class's Initialize. Every public operation calls
        /// Initialize before invoking one of them.
        /// </summary>
        protected MethodInfo m_NotifyAllGenericMethod;
        protected MethodInfo m_AddNewIndexesGenericMethod;
        protected MethodInfo m_CopyGenericMethod;
        protected MethodInfo m_BlankGenericMethod;
        /// <summary>
        /// Used in Refresh to fetch the LINQ to SQL table whose rows are reloaded.
        /// </summary>
        protected Type m_GenCalTableType;
        // Lock to make modifying this object threadsafe
        protected Object m_Lock;
        // Actual internal pointer to the database.
        protected DataContext m_dataBase;
        // The transaction a copy runs in (see InTransaction); null outside a copy.
        protected SqlTransaction m_CopyTransaction;
        // Cached compiled query
        protected object m_compiledGetValueQuery;
        // Declared here for access in serialization for persitence
        int m_FileNumber;
        // Determine whether or not a valid FileNumber has been assigned
        bool m_ValidCalFileNumber;
        // Whether or not to skip storing all of the values for this cal file (cached and calculated will still save)
        bool m_SkipStoreAll;
        // Set when loaded from an xml string, causes this 
        // object to overwrite the values in the database with
        // the ones it has.
        bool m_Overwrite;
        // Defines the ID of the assembly this cal file is in
        // to limit overlap between cal file numbers
        string m_AssemblyID;
        // Flag that is set if the user wants to smart Load (ignores modification times)
        bool m_SmartStartLoad;
        // Whether or not to log the store time to a file in the users AppData folder
        bool m_LogToFileOnStore;

        // Constructor:  Always call the base class constructor
        public BaseCalFile()
        {
            // m_Overwrite stays false unless it is set, so by default database values are kept
            // rather than replaced.
            m_Overwrite = false;
            m_SkipStoreAll = false;
            m_Initialized = false;
            m_FileNameExtension = "";
            m_ValidCalFileNumber = false;
            m_SmartStartLoad = false;
            m_Requires = "";
            m_FamilyRequirement = "";
            // -1 together with m_ValidCalFileNumber false marks that no number has been assigned
            // yet.
            m_FileNumber = -1;
            m_LogToFileOnStore = false;

            // Each instance has its own lock. Its members all run under it, while the database
            // connection is locked separately because connections can be shared.
            m_Lock = new Object();
        }


        /// <summary>
        /// The filename to be stored in the calfile.
        /// Cannot be changed after initialization
        /// </summary>
        public String FileName
        {
            get
            {
                return m_FileName;
            }
            set
            {
                // FileName and the other layout properties are locked after initialization, since
                // the table is built from them. Later changes throw AlreadyInitializedException
                // instead of leaving the table inconsistent.
                if (false == m_Initialized)
                {
                    m_FileName = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set FileName anymore");
                }
            }
        }

        /// <summary>
        /// The file extension.
        /// Cannot be modified after initialization since it is part of the filename
        /// </summary>
        public String FileNameExtension
        {
            get
            {
                return m_FileNameExtension;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_FileNameExtension = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set FileNameExtension after table initialized");
                }
            }
        }

        /// <summary>
        /// The number assigned to the file.  Setting it marks the number as valid.
        /// </summary>
        public Int32 FileNumber
        {
            get
            {
                return m_FileNumber;
            }
            set
            {
                m_FileNumber = value;
                // Any assignment marks the number as valid, including -1. The flag is never reset
                // once set.
                m_ValidCalFileNumber = true;
            }
        }

        /// <summary>
        /// Whether or not the FileNumber is valid or not
        /// </summary>
        public Boolean ValidCalFileNumber
        {
            get
            {
                return m_ValidCalFileNumber;
            }
        }

        /// <summary>
        /// Whether or not to overwrite the values in this cal file with the ones
        /// in the database.  This happens all the time with .cal and xml files.
        /// </summary>
        public Boolean Overwrite
        {
            get
            {
                return m_Overwrite;
            }
            set
            {
                m_Overwrite = value;
            }
        }
        
        /// <summary>
        /// Only to be used by CalFileCreator, this controls whether the cal file will
        /// create shipping files with all values for all env files, or if it will only
        /// create entries for the default info.  The program uses all values in the local
        /// database to create correction files, so this will limit the time the program
        /// takes to create initial correction files.
        /// </summary>
        public Boolean SkipStoreAll
        {
            get
            {
                return m_SkipStoreAll;
            }
            set
            {
                m_SkipStoreAll = value;
            }
        }

        /// <summary>
        /// Defines the ID of the assembly this cal file is in
        /// to limit overlap between cal file numbers.  Used
        /// to auto-generate a cal file number if this cal file
        /// number is not defined
        /// </summary>
        public String AssemblyID
        {
            get
            {
                return m_AssemblyID;
            }
            set
            {
                m_AssemblyID = value;
            }
        }

        /// <summary>
        /// Before loading the cal file, check timestamps?  Don't load
        /// unless newer?
        /// </summary>
        public Boolean SmartStartLoad
        {
            get
            {
                return m_SmartStartLoad;
            }
            set
            {
                m_SmartStartLoad = value;
            }
        }

        /// <summary>
        /// The SQL Connection to the SQL database this cal file is a part of.
        /// </summary>
        [XmlIgnore]
        public SqlConnection DatabaseConnection
        {
            get
            {
                return m_DatabaseConnection;
            }
            set
            {
                m_DatabaseConnection = value;
            }
        }

        /// <summary>
        /// The list of families that this cal file is valid for
        /// </summary>
        public List<String> FamilyList
        {
            get
            {
                return m_FamilyList;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_FamilyList = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set FamilyList anymore");
                }
            }
        }

        /// <summary>
        /// The current family this cal file is in
        /// </summary>
        public String CurrentFamily
        {
            get
            {
                return m_CurrentFamily;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_CurrentFamily = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set CurrentFamily anymore");
                }
            }
        }

        /// <summary>
        /// The list of value columns for a Table, which can be referenced by
        /// a TableArray below it.
        /// </summary>
        public List<String> ValueColumnList
        {
            get
            {
                return m_ValueColumnList;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_ValueColumnList = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set ValueColumnList on initialized cal file");
                }
            }
        }

        /// <summary>
        /// The column of the Table this file is referencing (ie row = PW,cols =
        /// 0.1ms,0.2ms,0.4ms,...).
        /// </summary>
        public String CurrentValueColumn
        {
            get
            {
                return m_CurrentValueColumn;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_CurrentValueColumn = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set CurrentValueColumn on initialized cal file");
                }
            }
        }

        /// <summary>
        /// List of row names
        /// </summary>
        public List<String> ValueRowList
        {
            get
            {
                return m_ValueRowList;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_ValueRowList = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set ValueRowList on initialized cal file");
                }
            }
        }

        /// <summary>
        /// The row name
        /// </summary>
        public String CurrentValueRow
        {
            get
            {
                return m_CurrentValueRow;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_CurrentValueRow = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set CurrentValueRow on initialized cal file");
                }
            }
        }


        /// <summary>
        /// Specifies the name of the default column inside of this cal file.
        /// Usually defined as the last column name in the Col tab of the Excel file.
        /// </summary>
        public String DefaultValueColumn
        {
            get
            {
                return m_DefaultValueColumn;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_DefaultValueColumn = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set DefaultValueColumn on initialized cal file");
                }
            }
        }

        /// <summary>
        /// Specifies the name of the default row inside of this cal file.
        /// Usually defined as the last row name in the Row tab of the Excel file
        /// if a two dimensional cal file.
        /// </summary>
        public String DefaultValueRow
        {
            get
            {
                return m_DefaultValueRow;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_DefaultValueRow = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set DefaultValueRow on initialized cal file");
                }
            }
        }

        /// <summary>
        /// A string that lists hard dependencies.  Before the cal file is loaded,
        /// it will check the local database to see if these exist (Local and Shipping
        /// REQUIRED).  If they don't one the load will fail, and the downloader
        /// will download it and retry.  The string is comma delimited, with nothing
        /// else outside of it.
        /// </summary>
        public String Requires
        {
            get
            {
                return m_Requires;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_Requires = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set Requires on initialized cal file.");
                }
            }
        }


        /// <summary>
        /// A string listing the type(s) of file this Cal File is, ie "TimebaseAmplitude,Layout0"
        /// </summary>
        public String Family
        {
            get
            {
                return m_FamilyRequirement;
            }
            set
            {
                if (false == m_Initialized)
                {
                    m_FamilyRequirement = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set Family Requirement on initialized cal file.");
                }
            }
        }


        /// <summary>
        /// The underlying object.
        /// </summary>
        [DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public Object InternalTable
        {
            get
            {
                lock (m_Lock)
                {
                    Initialize();
                    // The generic method is cached as a MethodInfo to avoid repeated reflection
                    // lookups. Initialize must have set m_GetInternalTableGenericMethod, otherwise
                    // Invoke is called on null.
                    return (m_GetInternalTableGenericMethod.Invoke(this, new object[0]));
                }
            }
        }


        /// <summary>
        /// Whether or not to log the store time to a file in the users AppData folder
        /// </summary>
        public Boolean LogToFileOnStore
        {
            get
            {
                return m_LogToFileOnStore;
            }
            set
            {
                m_LogToFileOnStore = value;
            }
        }


        /// <summary>
        /// Updates the table and stores it into the database
        /// </summary>
        public virtual void Update()
        {
            lock (m_Lock)
            {
                Initialize();
                // New indexes are added before submitting, so rows that do not exist yet in the
                // table are inserted by the same SafeSubmit call.
                m_AddNewIndexesGenericMethod.Invoke(this, new object[0]);
                // The connection lock is taken inside m_Lock. Other paths that take both locks
                // should use the same order, m_Lock first, to avoid a deadlock between two cal
                // files sharing one connection.
                lock (m_DatabaseConnection)
                {
                    SafeSubmit();
                }
            }
        }

        /// <summary>
        /// Blanks the table and stores it into the database
        /// </summary>
        public virtual void Blank()
        {
            lock (m_Lock)
            {
                Initialize();
                // The blanked values exist only in memory until the SafeSubmit below writes them.
                m_BlankGenericMethod.Invoke(this, new object[0]);
                lock (m_DatabaseConnection)
                {
                    SafeSubmit();
                }

            }
        }

        /// <summary>
        /// Refreshes the table
        /// </summary>
        public virtual void Refresh()
        {
            lock (m_Lock)
            {
                Initialize();
                // Pending adds are cleared first because Refresh only overwrites tracked rows from
                // the database. Unsubmitted inserts would otherwise survive the refresh and be
                // written by the next submit.
                ClearPendingAdds();
                // refresh(overwriteall, tableobject)
                m_dataBase.Refresh(RefreshMode.OverwriteCurrentValues, m_dataBase.GetTable(m_GenCalTableType));
            }
        }

        /// <summary>
        /// Copyfrom .. performs an *in place* copy
        ///
        /// </summary>
        /// <param name="fromDb"></param>
        public void CopyFrom(SqlConnection fromDb)
        {
            lock (m_Lock)
            {
                Initialize();
                // Pending inserts are dropped before the copy, so rows added locally but not yet
                // submitted are not mixed into the copied data.
                ClearPendingAdds();
                InTransaction(() => m_CopyGenericMethod.Invoke(this, new Object[] { fromDb }));
            }

            // DoNotify runs after m_Lock is released and then takes m_Lock again itself. The
            // copied values reach listeners only if ValidItemChangedHandler returns true.
            DoNotify();
        }

        /// <summary>
        /// Do a callback notification
        /// </summary>
        public void DoNotify()
        {
            // Notification is skipped entirely when the handler check fails, so listeners keep
            // their previous values.
            if (true == ValidItemChangedHandler())
            {
                lock (m_Lock)
                {
                    Initialize();
                    m_NotifyAllGenericMethod.Invoke(this, new Object[0]);
                }
            }
        }

        /// <summary>
        /// Runs a copy in one transaction on this cal file's connection, committed only when the
        /// copy ends without an error, so a copy that fails part way leaves the table as it was.
        /// The DataContext (see SafeSubmit) and the bulk copies take m_CopyTransaction.
        /// </summary>
        protected void InTransaction(Action copy)
        {
            lock (m_DatabaseConnection)
            {
                m_CopyTransaction = m_DatabaseConnection.BeginTransaction();
                try
                {
                    if (m_dataBase != null)
                    {
                        m_dataBase.Transaction = m_CopyTransaction;
                    }
                    copy();
                    m_CopyTransaction.Commit();
                }
                finally
                {
                    // Rolls back a transaction that was not committed.
                    m_CopyTransaction.Dispose();
                    m_CopyTransaction = null;
                    if (m_dataBase != null)
                    {
                        m_dataBase.Transaction = null;
                    }
                }
            }
        }

        /// <summary>
        /// Submits changes without having to worry about concurrency errors
        /// </summary>
        protected void SafeSubmit()
        {
            Boolean conflict = true;
            // A copy may have replaced the DataContext; its submits belong to the copy's transaction.
            m_dataBase.Transaction = m_CopyTransaction;
            // Retries until a submit raises no ChangeConflictException. Each conflict is resolved
            // with KeepChanges, so this object's pending edits win over database values and are
            // submitted again. There is no retry limit: a row that conflicts on every attempt
            // keeps this loop running and holds both locks taken by the caller.
            while(conflict == true)
            {
                conflict = false;
                try
                {
                    // ContinueOnConflict attempts every update and collects all conflicts before
                    // throwing, so one pass resolves them all.
                    m_dataBase.SubmitChanges(ConflictMode.ContinueOnConflict);
                }
                catch (ChangeConflictException)
                {
                    // Still in conflict mode, resolve and re-assert
                    foreach (ObjectChangeConflict occ in m_dataBase.ChangeConflicts)
                    {
                        // KeepChanges refreshes the unchanged members from the database but keeps
                        // local edits, so the next SubmitChanges re-asserts this object's values
                        // rather than dropping them.
                        occ.Resolve(RefreshMode.KeepChanges);
                    }
                    conflict = true;
                }

            }
        }

        /// <summary>
        /// Implementation-specific initialization, called only once on a cal file to make sure all 
        /// variables are set properly.
        /// </summary>
        protected abstract void Initialize();

        /// <summary>
        /// Called from each class to clear pending adds during a refresh
        /// </summary>
        protected abstract void ClearPendingAdds();

        /// <summary>
        /// Some cal files need to validate data before saving it.  They use this function
        /// as a way to do that.
        /// Return true if the changed item was valid.
        /// </summary>
        protected abstract bool ValidItemChangedHandler();

    }// end of class


    /// <summary>
    /// Keeps a fixed-size copy of cal file values and is kept current through the ItemChanged
    /// event. Call DisconnectCalFile when finished, otherwise the cal file's event keeps this
    /// object alive.
    /// </summary>
    public class CalFileArray : CalFileBasicArray
    {
        double[] m_cache;
        BasicCalFile.ItemChangedEventHandler m_evHandler;

        // constructor
        public CalFileArray(BasicCalFile calFileIn, Int32 size)
            : base(calFileIn)
        {
            // The delegate is kept in a field so the exact same instance can be removed in
            // DisconnectCalFile.
            m_evHandler = ValueChangeCallback;
            ((BasicCalFile)_calFile).ItemChanged += m_evHandler;
            // The cache starts from the cal file's values (NaN for a missing index, as GetValue
            // reads it) and ItemChanged events keep it current.
            m_cache = new double[size];
            for (int index = 0; index < size; index++)
            {
                m_cache[index] = calFileIn.GetValue(index);
            }
        }

        /// <summary>
        /// Disconnect callback.
        /// </summary>
        public override void DisconnectCalFile()
        {
            if (m_evHandler != null)
            {
                ((BasicCalFile)_calFile).ItemChanged -= m_evHandler;
                // Nulling the handler makes a second disconnect a no-op instead of unsubscribing
                // again.
                m_evHandler = null;
            }
        }

        /// <summary>
        /// Perform getindex alternative using cache.  If the index requests
        /// an entry that is out of bounds of the original size of the 
        /// array, it will not use the cache and reads the value from the
        /// cal file instead.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override Double GetValue(Int32 index)
        {
            // The cache covers indexes 0 to size-1. Higher indexes fall through to a direct cal
            // file read. For example, with size 10, index 12 is read from the cal file. A negative
            // index reaches the array and throws IndexOutOfRangeException.
            if (index < m_cache.Length)
            {
                return m_cache[index];
            }
            else
            {
                return ((BasicCalFile)_calFile).GetValue(index);
            }
        }

        private void ValueChangeCallback(Object sender, CalFileChangedEventArgs e)
        {
            // Changes at or beyond the cache size are ignored, since those indexes are always read
            // directly.
            if (e.Index < m_cache.Length)
            {
                m_cache[e.Index] = e.Value;
            }
        }
    }// end of CalFileArray

    /// <summary>
    /// An EF version of the cal file base
    /// </summary>
    public abstract class BaseEfCalFile : BaseCalFile
    {
        // Force the user to use caching to retrieve values.
        // Some caching schemes need to be modified to use this.
        protected bool m_NoDirectAccess = false;

        /// <summary>
        /// No direct access to anything but caching (ie, GetValue will throw an error)
        /// </summary>
        public virtual bool NoDirectAccess
        {
            get
            {
                return m_NoDirectAccess;
            }
            set
            {
                // As with the base class settings, this flag is fixed once Initialize has run,
                // because the caching scheme is chosen at initialization.
                if (m_Initialized == false)
                {
                    m_NoDirectAccess = value;
                }
                else
                {
                    throw new AlreadyInitializedException("Can't set NoDirectAccess");
                }
            }
        }


        /// <summary>
        /// Generates an EF ConnectionString based on the Sql Connection String.
        /// </summary>
        protected string EntityConnectionString
        {
            get
            {
                EntityConnectionStringBuilder EntityConnstrBuilder = new EntityConnectionStringBuilder();

                // The provider connection comes from AlignDataFactory.Instance, not from
                // m_DatabaseConnection, so EF contexts may connect to a different database than
                // the one this cal file's connection points at.
                EntityConnstrBuilder.ProviderConnectionString = AlignDataFactory.Instance.ConnectionString;
                EntityConnstrBuilder.Provider = @"System.Data.SqlClient";
                // The metadata paths must match the embedded resource names of the EF model.
                // Renaming or moving the model breaks every context built from this string.
                EntityConnstrBuilder.Metadata = @"res://*/CalFiles.AlignDataEf.csdl|res://*/CalFiles.AlignDataEf.ssdl|res://*/CalFiles.AlignDataEf.msl";
                return EntityConnstrBuilder.ToString();
            }
        }

        /// <summary>
        /// Empties the cal file's tables. An EF cal file saves through its own context, so there
        /// is no LINQ to SQL submit after it.
        /// </summary>
        public override void Blank()
        {
            lock (m_Lock)
            {
                Initialize();
                m_BlankGenericMethod.Invoke(this, new object[0]);
            }
        }

        /// <summary>
        /// A SafeSubmit function for EF entity models
        /// </summary>
        /// <param name="context"></param>
        protected void SafeSubmit(AlignDataEntities context, Object updatingObject)
        {
            // Saves are serialized on the shared SqlConnection object, the same monitor the LINQ
            // to SQL paths in Update and Blank lock, so EF and LINQ to SQL submits on one
            // connection do not overlap.
            lock (m_DatabaseConnection)
            {
                try
                {
                    // Returns the count of saved entries, which is not used here.
                    Int32 submittedNum = context.SaveChanges();
                }
                catch (System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    // On an optimistic concurrency failure only updatingObject is refreshed with
                    // ClientWins, and the save is tried exactly once more. A second conflict, or a
                    // conflict on another entity, propagates to the caller.
                    context.Refresh(System.Data.Entity.Core.Objects.RefreshMode.ClientWins, updatingObject);
                    Int32 submittedNum = context.SaveChanges();
                }
            }
        }
    } // end of BaseEfCalFile

    /// <summary>
    /// Class passed into all events on what index changed, and with what value
    /// </summary>
    public class CalFileChangedEventArgs
    {
        int m_Index;
        double m_Value;

        /// <summary>
        /// The index of the value that was changed in the cal file
        /// </summary>
        public int Index
        {
            get
            {
                return m_Index;
            }
            set
            {
                m_Index = value;
            }
        }

        /// <summary>
        /// The value of the cal file that was changed
        /// </summary>
        public double Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                m_Value = value;
            }
        }

        // CalFileChangedEventArgs constructor
        public CalFileChangedEventArgs() { }
        // constructor
        public CalFileChangedEventArgs(int indexIn, double valueIn)
        {
            // Index is not checked against any size here. Receivers such as CalFileArray bound it
            // themselves.
            m_Index = indexIn;
            m_Value = valueIn;
        }

    }//end of class CalFileChangedEventArgs
}
