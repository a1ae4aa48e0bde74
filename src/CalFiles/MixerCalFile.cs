/*
 * Keeps a mixer calibration table in a SQL Server table whose name is chosen at run time. Each row
 * has an integer index and holds an LO harmonic, a doubler flag and six frequency limits.
 * Initialize emits a LINQ to SQL entity type for that table and binds each private generic worker
 * to it, storing the closed MethodInfo objects. Public getters, setters and indexers take m_Lock,
 * call Initialize, then invoke those workers through reflection. A row that is not in the database
 * yet can still be set with addRow true; it waits in m_pendingAdds until AddNewIndexes queues it
 * for insert, and every successful set raises ItemChanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// The typed getters and the indexers report a missing index in different ways: the typed
    /// getters return IntNaN or double.NaN, while the indexers turn that into an
    /// IndexOutOfRangeException.
    /// </summary>
    public class MixerCalFile : BaseCalFile
    {
        /// <summary>
        /// Sentinel returned by the int-valued getters when no row has the index. For example,
        /// GetLOHarmonic(42) with no row 42 returns -999999999, and the column indexer maps that to
        /// NaN and then throws.
        /// </summary>
        public const int IntNaN = -999999999;
        //This class currently works with ser/cal files that have
        //at minimum 1 column that has has 1 of 2 following characteristics
        //First - if multiple columns exist the cal file has different "families" or copies
        //of the universal cal data with different names. The allowed family names are
        //(mixerMixer - 2 harmonic mode conversion phase detector mixer
        //,mixerYig - Preselector Downconvert phase detector mixer
        //,Mixer - External mixing phase detector mixer
        //Second - if there are not multiple columns and only "Value" exists as a column then it works with a single
        // family called "normal"
        public enum MixerColumn
        {
            /// <summary>
            /// Selects which MixerRow property the two-argument indexer reads or writes; the member
            /// order matches the parameter order of the full MixerRow constructor.
            /// </summary>
            LOHarmonic,
            Doubler,
            MinFreq,
            MaxFreq,
            CutoffMinFreq,
            CutoffMaxFreq,
            LPFMinLOFreq,
            LPFMaxLOFreq
        }

        /// <summary>
        /// Plain mutable holder. The Set* methods change a row returned by GetFileRow and write it
        /// back, so when that row came from m_pendingAdds the change lands on the dictionary entry
        /// itself, because MixerRow is a reference type.
        /// </summary>
        public class MixerRow
        {
            //LOHarmonic, doubler, minFreq, maxFreq, cutoffMinFreq, cutoffMaxFreq, lpfminLOFreq, lpfmaxLOFreq

            bool m_RowFound;

            // the LO harmonic number relative to the fundamental
            public int LOHarmonic { get; set; }
            // flag: this harmonic is due to a doubler mixer after the mixer
            public bool Doubler { get; set; }
            //The min frequency in this table row
            public double MinFreq { get; set; }
            //The max frequency in this table row
            public double MaxFreq { get; set; }
            //The min cutoff frequency for this table row
            public double CutoffMinFreq { get; set; }
            //The max cutoff frequency for this table row
            public double CutoffMaxFreq { get; set; }
            //The min freqfor the LPF input 
            public double LPFMinLOFreq { get; set; }
            //The max freqfor the LPF input 
            public double LPFMaxLOFreq { get; set; }
            //If the index passed in was found in the cal file (input only)
            public bool RowFound { get { return m_RowFound; } }

            //This constructor is used for when a row with the requested index could not be found
            public MixerRow()
            {
                // Every numeric property keeps its default of zero and Doubler stays false, so a
                // caller must check RowFound before using these values.
                m_RowFound = false;
            }

            //This constructor is used for when a row with the requested index was found
            // and sets the member variables to the values passed in
            public MixerRow(int LOHarmonicIn,
                bool doublerIn,
                double minFreqIn,
                double maxFreqIn,
                double cutoffMinFreqIn,
                double cutoffMaxFreqIn,
                double LPFMinLOFreqIn,
                double LPFMaxLOFreqIn)
            {
                this.LOHarmonic = LOHarmonicIn;
                this.Doubler = doublerIn;
                this.MinFreq = minFreqIn;
                this.MaxFreq = maxFreqIn;
                this.CutoffMinFreq = cutoffMinFreqIn;
                this.CutoffMaxFreq = cutoffMaxFreqIn;
                this.LPFMinLOFreq = LPFMinLOFreqIn;
                this.LPFMaxLOFreq = LPFMaxLOFreqIn;

                // RowFound has no setter, so only this constructor can produce a row that reports
                // itself as found.
                this.m_RowFound = true;
            }
        }

        //This is the event called whenever something on the table changes 
        //There are two types of events that invoke this event
        //  -1- An add where a new index is added (regardless of if commit is hit or not)
        //  -2- An update where index|LOHarmonic|Doubler|minFreq|maxFreq|cutoffMinFreq|cutoffMaxFreq|lpfminLOFreq|lpfmaxLOFreq are the values in a changed row
        public delegate void ItemChangedEventHandler(object sender, MixerCalFileChangedEventArgs e);
        /// <summary>
        /// Raised synchronously by SetFileRow and NotifyAll. Setters reach SetFileRow while holding
        /// m_Lock, so handlers triggered by a set run with that lock held.
        /// </summary>
        public event ItemChangedEventHandler ItemChanged;

        //Since the table is stored across multiple DB's and the object name is the same across 
        //all structures we have to build, and cache the type we use to interact with the table
        //This class holds the runtime type in a member variable but also the methodInfo of the methods
        //we have to call on a DB restart. So we can just build all of those references once rather
        //then each time to fully restart the database.
        string m_InternalTableName;
        /// <summary>
        /// Closed generic methods bound to the emitted table type in Initialize. They stay null
        /// until then, which is why every accessor calls Initialize before invoking them.
        /// </summary>
        MethodInfo m_GetRowGenericMethod;
        MethodInfo m_SetRowGenericMethod;
        MethodInfo m_GetIndicesGenericMethod;

        ///Add New Table Rows pending a valid DB
        private Dictionary<int, MixerRow> m_pendingAdds;

        #region Properties + Constructors

        public MixerCalFile()
        {
            // Starts empty. It holds rows created through SetRow with addRow true until
            // AddNewIndexes queues them for insert or ClearPendingAdds discards them.
            m_pendingAdds = new Dictionary<int, MixerRow>();
        }

        /// <summary>
        /// The getter goes through the typed getters, each of which takes m_Lock and runs
        /// Initialize again. Any NaN result is treated as a missing index and ends in the throw
        /// below.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double this[int index, MixerColumn column]
        {
            get
            {
                double retVal = double.NaN;
                switch (column)
                {
                    case MixerColumn.LOHarmonic:
                        // GetLOHarmonic returns an int, widened to double here, so IntNaN arrives
                        // as -999999999.0 and compares equal to the constant.
                        retVal = GetLOHarmonic(index);
                        //LOHarmonic is usually a negitive or 1 or greater so out of bounds is negative billion
                        retVal = retVal == IntNaN ? double.NaN : retVal;
                        break;
                    case MixerColumn.Doubler:
                        // A found row yields 1 or 0, so only the sentinel is turned into NaN.
                        retVal = GetDoubler(index);
                        //Doubler is usually a 1 or 0 so out of bounds is negative billion
                        retVal = retVal == IntNaN ? double.NaN : retVal;
                        break;
                    case MixerColumn.MinFreq:
                        retVal = GetMinFreq(index);
                        break;
                    case MixerColumn.MaxFreq:
                        retVal = GetMaxFreq(index);
                        break;
                    case MixerColumn.CutoffMinFreq:
                        retVal = GetCutoffMinFreq(index);
                        break;
                    case MixerColumn.CutoffMaxFreq:
                        retVal = GetCutoffMaxFreq(index);
                        break;
                    case MixerColumn.LPFMinLOFreq:
                        retVal = GetLPFMinLOFreq(index);
                        break;
                    case MixerColumn.LPFMaxLOFreq:
                        retVal = GetLPFMaxLOFreq(index);
                        break;
                }

                // Frequency getters already return NaN when the row is missing, so this one check
                // covers every column.
                if (double.IsNaN(retVal))
                {
                    throw new System.IndexOutOfRangeException("Index was not found in the cal file");
                }
                return retVal;
            }
            set
            {
                bool foundIndex = false;
                switch (column)
                {
                    case MixerColumn.LOHarmonic:
                        // The cast truncates toward zero, so setting 2.9 stores harmonic 2 and
                        // setting -1.5 stores -1.
                        foundIndex = SetLOHarmonic(index, (int)value);
                        break;
                    case MixerColumn.Doubler:
                        // Any value other than exactly 0 counts as true. For example, 0.5 stores
                        // true, and so does NaN, because NaN == 0 is false.
                        foundIndex = SetDoubler(index, value == 0 ? false : true);
                        break;
                    case MixerColumn.MinFreq:
                        foundIndex = SetMinFreq(index, value);
                        break;
                    case MixerColumn.MaxFreq:
                        foundIndex = SetMaxFreq(index, value);
                        break;
                    case MixerColumn.CutoffMinFreq:
                        foundIndex = SetCutoffMinFreq(index, value);
                        break;
                    case MixerColumn.CutoffMaxFreq:
                        foundIndex = SetCutoffMaxFreq(index, value);
                        break;
                    case MixerColumn.LPFMinLOFreq:
                        foundIndex = SetLPFMinLOFreq(index, value);
                        break;
                    case MixerColumn.LPFMaxLOFreq:
                        foundIndex = SetLPFMaxLOFreq(index, value);
                        break;
                }

                // A false result means the index is neither in the database nor pending. The
                // single-column setters never create a row, so writing to an absent index always
                // throws here.
                if (!foundIndex)
                {
                    throw new System.IndexOutOfRangeException("Index was not found in the cal file");
                }
            }
        }

        /// <summary>
        /// The setter passes addRow false, so it can only replace an existing or pending row; to
        /// create a new index, call SetRow(index, row, true) instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public MixerRow this[int index]
        {
            get
            {
                // GetRow never returns null; a missing index comes back as a MixerRow whose
                // RowFound is false.
                MixerRow mixerRow = GetRow(index);
                if (!mixerRow.RowFound)
                {
                    throw new System.IndexOutOfRangeException("Index was not found in the cal file");
                }
                return mixerRow;
            }
            set
            {
                if (!SetRow(index, value, false))
                {
                    throw new System.IndexOutOfRangeException("Index was not found in the cal file");
                }
            }
        }

        /// <summary>
        /// Returns a list of the indices in the table.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public List<int> Indices
        {
            // Returns null without initializing when m_DatabaseConnection is null. Otherwise it
            // returns the database indices followed by the pending indices, as built by
            // GetIndices.
            get
            {
                lock (m_Lock)
                {
                    if (m_DatabaseConnection != null)
                    {
                        Initialize();
                        // GetIndices<T> takes no parameters, hence the empty argument array.
                        return (List<int>)m_GetIndicesGenericMethod.Invoke(this, new object[0]);
                    }
                }
                return null;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// For a pending index, the returned object is the same instance stored in m_pendingAdds,
        /// so changing its properties changes the pending row. A database row is always returned as
        /// a fresh copy.
        /// </summary>
        public MixerRow GetRow(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                return (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
            }
        }

        /// <summary>
        /// Returns IntNaN instead of throwing when the index is missing; the column indexer relies
        /// on this to detect the missing case.
        /// </summary>
        public int GetLOHarmonic(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                int retVal = MixerCalFile.IntNaN;
                if (foundRow.RowFound)
                {
                    retVal = foundRow.LOHarmonic;
                }
                return retVal;
            }
        }

        private int GetDoubler(int index)
        {
            //This method is private because it returns the boolean member as an int
            //so the indexer can convert it to a double
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                // -999999999 keeps a missing row apart from a found row whose Doubler is false,
                // which returns 0.
                int retVal = MixerCalFile.IntNaN;
                if (foundRow.RowFound)
                {
                    if (foundRow.Doubler)
                    {
                        retVal = 1;
                    }
                    else
                    {
                        retVal = 0;
                    }
                }
                return retVal;
            }

        }

        /// <summary>
        /// Returns NaN for a missing index; for a found row it returns the stored value as is.
        /// </summary>
        public double GetMinFreq(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                double retVal = double.NaN;
                if (foundRow.RowFound)
                {
                    retVal = foundRow.MinFreq;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Same lookup as GetMinFreq, reading MaxFreq; NaN means the index was not found.
        /// </summary>
        public double GetMaxFreq(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                double retVal = double.NaN;
                if (foundRow.RowFound)
                {
                    retVal = foundRow.MaxFreq;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Same lookup pattern, reading CutoffMinFreq; NaN means the index was not found.
        /// </summary>
        public double GetCutoffMinFreq(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                double retVal = double.NaN;
                if (foundRow.RowFound)
                {
                    retVal = foundRow.CutoffMinFreq;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Same lookup pattern, reading CutoffMaxFreq; NaN means the index was not found.
        /// </summary>
        public double GetCutoffMaxFreq(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                double retVal = double.NaN;
                if (foundRow.RowFound)
                {
                    retVal = foundRow.CutoffMaxFreq;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Same lookup pattern, reading LPFMinLOFreq; NaN means the index was not found.
        /// </summary>
        public double GetLPFMinLOFreq(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                double retVal = double.NaN;
                if (foundRow.RowFound)
                {
                    retVal = foundRow.LPFMinLOFreq;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Same lookup pattern, reading LPFMaxLOFreq; NaN means the index was not found.
        /// </summary>
        public double GetLPFMaxLOFreq(int index)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                double retVal = double.NaN;
                if (foundRow.RowFound)
                {
                    retVal = foundRow.LPFMaxLOFreq;
                }
                return retVal;
            }
        }


        /// <summary>
        /// Returns false only when the index is in neither the database nor m_pendingAdds and
        /// addRow is false. When the row is kept as a pending add, the passed object itself is
        /// stored, so later changes to it show through.
        /// </summary>
        public bool SetRow(int index, MixerRow value, bool addRow)
        {
            lock (m_Lock)
            {
                Initialize();
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, value, addRow });
            }
        }

        /// <summary>
        /// The read and the write-back happen under one hold of m_Lock, so no other locked caller
        /// can change the row in between. The other seven columns are written back exactly as they
        /// were read.
        /// </summary>
        public bool SetLOHarmonic(int index, int newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.LOHarmonic = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }

        /// <summary>
        /// Read-modify-write of the Doubler flag under m_Lock; returns false without raising
        /// ItemChanged when the index is missing.
        /// </summary>
        public bool SetDoubler(int index, bool newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.Doubler = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }

        /// <summary>
        /// Read-modify-write of MinFreq; no check is made against MaxFreq, so any double is
        /// accepted.
        /// </summary>
        public bool SetMinFreq(int index, double newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.MinFreq = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }

        /// <summary>
        /// Read-modify-write of MaxFreq under m_Lock; returns false for a missing index.
        /// </summary>
        public bool SetMaxFreq(int index, double newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.MaxFreq = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }

        /// <summary>
        /// Read-modify-write of CutoffMinFreq under m_Lock; returns false for a missing index.
        /// </summary>
        public bool SetCutoffMinFreq(int index, double newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.CutoffMinFreq = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }

        /// <summary>
        /// Read-modify-write of CutoffMaxFreq under m_Lock; returns false for a missing index.
        /// </summary>
        public bool SetCutoffMaxFreq(int index, double newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.CutoffMaxFreq = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }

        /// <summary>
        /// Read-modify-write of LPFMinLOFreq under m_Lock; returns false for a missing index.
        /// </summary>
        public bool SetLPFMinLOFreq(int index, double newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.LPFMinLOFreq = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }

        /// <summary>
        /// Read-modify-write of LPFMaxLOFreq under m_Lock; returns false for a missing index.
        /// </summary>
        public bool SetLPFMaxLOFreq(int index, double newValue)
        {
            lock (m_Lock)
            {
                Initialize();
                MixerRow foundRow = (MixerRow)m_GetRowGenericMethod.Invoke(this, new object[] { index });
                if (!foundRow.RowFound)
                {
                    return false;
                }
                foundRow.LPFMaxLOFreq = newValue;
                return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, foundRow, false });
            }
        }
        #endregion

        #region Private Generic Methods

        /// <summary>
        /// T is known only at run time, so the query db.GetTable&lt;T&gt;().Where(calFile =&gt;
        /// calFile.Index.Equals(selectIndex)) is built from expression trees. It is compiled once
        /// and kept in m_compiledGetValueQuery, a single field that is cast back to the T of each
        /// call and reset to null when Copy replaces the DataContext.
        /// </summary>
        private Func<DataContext, int, IQueryable<T>> GetCompiledQuery<T>() where T : class, IMixerCalTable
        {
            if (m_compiledGetValueQuery == null)
            {
                ParameterExpression dbParam = Expression.Parameter(typeof(DataContext), "db");
                ParameterExpression selectIndex = Expression.Parameter(typeof(int), "selectIndex");
                // Single throws unless exactly one overload matches. The parameter-type check
                // picks Where(IQueryable<T>, Expression<Func<T,bool>>) over the overload whose
                // predicate also takes an int position.
                MethodInfo whereMethodGeneric = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Single(m => m.Name == "Where" &&
                m.IsGenericMethodDefinition == true &&
                m.IsStatic == true &&
                m.GetGenericArguments().Length == 1 && // 2 if a method over two entity types
                m.GetParameters().Length == 2 && // Joins have 3 params (they take a closure as an additional parameter)
                m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) && // Means it returns an IQueryable<T>
                m.GetParameters().Select(p => p.ParameterType)
                .SequenceEqual(new Type[] {
                     typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), // first param is IQueryable<T>
                typeof(Expression<>).MakeGenericType(typeof(Func<,>). // second param is Expression<Func<T, bool>>
                     MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))}))
                     .MakeGenericMethod(typeof(T));

                // Picks the parameterless generic GetTable<T>() rather than the non-generic
                // GetTable(Type), so the expression yields a Table<T> that Where accepts as
                // IQueryable<T>.
                Expression databaseTable =
                Expression.Call(dbParam,         // the object the method if being called on
                typeof(DataContext).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                 .Single(m => m.Name == "GetTable" && // get the method which could apply to GetTable<A> or GetTable<B>
                 m.IsGenericMethodDefinition == true && // one is a generic method definition
                 m.IsStatic == false && // and it's not static
                 m.GetGenericArguments().Length == 1 &&
                 m.GetParameters().Length == 0 && // as opposed to GetTable(Type) (which is slightly slower)
                 m.ReturnType == typeof(Table<>).MakeGenericType(m.GetGenericArguments()[0]) && // Method returns Table<A> instance
                 m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { })) // The method accepts no params
                 .MakeGenericMethod(typeof(T)) // make it generic (i.e. GetTable<T>)
                , new Expression[] { }); // no params

                // The lambda parameter; the same instance must appear both in the body and in the
                // parameter list of the lambda, or the lambda is rejected.
                ParameterExpression calFile = Expression.Parameter(typeof(T), "calFile");
                // Queryable.Where expects an expression tree, not a delegate, so the predicate
                // lambda is wrapped in Expression.Quote. Index is read through the get_Index
                // accessor of IMixerCalTable, so the predicate works for any emitted type.
                var whereCall = Expression.Call(null,     // static method call (Queryable.Where), so no target
                whereMethodGeneric, // the method being invoked
                new Expression[] {

            databaseTable,  // for the IQueryable<T> param 
            // Expression.Lambda of Func<T, Bool> for the second param. 
            Expression.Quote(Expression.Lambda<Func<T,bool>>(Expression.Call(
                               Expression.Property(calFile, typeof(IMixerCalTable).GetMethod("get_Index", new Type[] {}) ),
                               typeof(int).GetMethod("Equals", new Type[] { typeof(int) }),
                               new Expression[] { selectIndex }),
                               calFile))         // calFile from .Where(calFile =>
                });

                // CompiledQuery.Compile caches the translation, and the DataContext is passed as
                // an argument at each call instead of being captured.
                m_compiledGetValueQuery = CompiledQuery.Compile<DataContext, int, IQueryable<T>>(
                  Expression.Lambda<Func<DataContext, int, IQueryable<T>>>(
                  whereCall, new ParameterExpression[] { dbParam, selectIndex }));
            }
            return (Func<DataContext, int, IQueryable<T>>)m_compiledGetValueQuery;
        }


        /// <summary>
        /// Checks the database first, then the pending adds. A new MixerRow with RowFound false is
        /// the result when neither has the index.
        /// </summary>
        private MixerRow GetFileRow<T>(int index) where T : class, IMixerCalTable
        {
            MixerRow valueToReturn = new MixerRow();
            lock (m_DatabaseConnection)
            {
                foreach (T row in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    // The entity is copied into a new MixerRow, so callers never hold the tracked
                    // entity. The loop breaks after the first row; since Index is the primary key,
                    // at most one row can match.
                    valueToReturn = new MixerRow(row.LOHarmonic, row.Doubler, row.MinFreq, row.MaxFreq, row.CutoffMinFreq, row.CutoffMaxFreq, row.LPFMinLOFreq, row.LPFMaxLOFreq);
                    break;
                }
            }

            // The pending adds are consulted only when the database has no row, so if index 5
            // exists in both, the database values win.
            if (!valueToReturn.RowFound && m_pendingAdds.ContainsKey(index))
            {
                valueToReturn = m_pendingAdds[index];
            }

            return valueToReturn;
        }

        /// <summary>
        /// Has three outcomes. An existing database row is updated in place, an existing pending
        /// row is replaced, or, when addRow is true, a new pending row is created; otherwise it
        /// returns false and raises no event.
        /// </summary>
        private bool SetFileRow<T>(int index, MixerRow valueRow, bool addRow) where T : class, IMixerCalTable, new()
        {            
            bool foundSetValue = false;

            lock (m_DatabaseConnection)
            {
                foreach (T row in GetCompiledQuery<T>().Invoke(m_dataBase, index))
                {
                    // The entity is tracked by m_dataBase, so these assignments reach the database
                    // only when that DataContext is later submitted.
                    row.LOHarmonic = valueRow.LOHarmonic;
                    row.Doubler = valueRow.Doubler;
                    row.MaxFreq = valueRow.MaxFreq;
                    row.MinFreq = valueRow.MinFreq;
                    row.CutoffMaxFreq = valueRow.CutoffMaxFreq;
                    row.CutoffMinFreq = valueRow.CutoffMinFreq;
                    row.LPFMaxLOFreq = valueRow.LPFMaxLOFreq;
                    row.LPFMinLOFreq = valueRow.LPFMinLOFreq;
                    foundSetValue = true;
                    break;
                }
            }

            // The event is raised after the connection lock is released, but any caller that holds
            // m_Lock still holds it while handlers run.
            if (foundSetValue)
            {
                SendItemChanged(index, valueRow);
                return true;
            }


            // Removing and then adding simply overwrites the entry, so the caller's object
            // replaces the pending one.
            if (m_pendingAdds.ContainsKey(index))
            {
                m_pendingAdds.Remove(index);
                m_pendingAdds.Add(index, valueRow);
                SendItemChanged(index, valueRow);
                return true;
            }

            // Only an explicit add creates a new index; the indexers and the single-column setters
            // always pass false here.
            if (addRow)
            {
                m_pendingAdds.Add(index, valueRow);
                SendItemChanged(index, valueRow);
                return true;
            }

            return false;
        }

        //This will only operate over the indexes in the pending adds dictionary
        void AddNewIndexes<T>() where T : class, IMixerCalTable, new()
        {
            // Turns each pending row into a new entity and queues it for insert, then empties
            // m_pendingAdds so no row is queued twice. After this call, lookups find these indices
            // only once the inserts have been submitted.
            lock (m_DatabaseConnection)
            {
                Table<T> genericTable = m_dataBase.GetTable<T>();
                foreach (KeyValuePair<int, MixerRow> pendingAdd in m_pendingAdds)
                {
                    T tableInsertEntry = new T();

                    tableInsertEntry.Index = pendingAdd.Key;
                    tableInsertEntry.LOHarmonic = pendingAdd.Value.LOHarmonic;
                    tableInsertEntry.Doubler = pendingAdd.Value.Doubler;
                    tableInsertEntry.MaxFreq = pendingAdd.Value.MaxFreq;
                    tableInsertEntry.MinFreq = pendingAdd.Value.MinFreq;
                    tableInsertEntry.CutoffMaxFreq = pendingAdd.Value.CutoffMaxFreq;
                    tableInsertEntry.CutoffMinFreq = pendingAdd.Value.CutoffMinFreq;
                    tableInsertEntry.LPFMaxLOFreq = pendingAdd.Value.LPFMaxLOFreq;
                    tableInsertEntry.LPFMinLOFreq = pendingAdd.Value.LPFMinLOFreq;
                    genericTable.InsertOnSubmit(tableInsertEntry);
                }
                m_pendingAdds.Clear();
            }
        }


        /// <summary>
        /// Queues the deletion of every row; Blank submits it.
        /// </summary>
        void Blank<T>() where T : class, IMixerCalTable, new()
        {
            // The query is materialized with ToList so DeleteAllOnSubmit gets a fixed list.
            // Nothing is removed from the database until m_dataBase is submitted later.
            lock (m_DatabaseConnection)
            {
                Table<T> genericTable = m_dataBase.GetTable<T>();
                genericTable.DeleteAllOnSubmit((from calFile in genericTable select calFile).ToList());
            }
        }

        void Copy<T>(SqlConnection fromDb) where T : class, IMixerCalTable
        {
            // Replaces this table's contents with the same-named table from fromDb. It locks the
            // destination connection first, then the source.
            lock (m_DatabaseConnection)
            {
                lock (fromDb)
                {
                    Table<T> genericTable = m_dataBase.GetTable<T>();
                    List<T> allRecords = (from calFile in genericTable select calFile).ToList();
                    genericTable.DeleteAllOnSubmit(allRecords);
                    // Old rows are deleted and submitted before the bulk copy, so copied rows with
                    // the same Index do not clash on the primary key.
                    SafeSubmit();

                    SqlCommand myCommand = new SqlCommand(
                    "SELECT * FROM " + QuoteTableName(m_InternalTableName),
                        fromDb);
                    // The reader streams every column of the source table into SqlBulkCopy, which
                    // runs inside m_CopyTransaction on the destination connection.
                    SqlDataReader MyReader = myCommand.ExecuteReader();

                    using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
                    {
                        try
                        {
                            sqlBulkCopy.DestinationTableName = m_InternalTableName;
                            sqlBulkCopy.WriteToServer(MyReader);
                        }
                        catch (Exception e)
                        {
                            // The new exception carries only the text "Error in Copy", a newline
                            // and the original message.
                            throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
                        }
                        finally
                        {
                            MyReader.Close();
                        }
                    }

                    // The old DataContext may still hold entities for the deleted rows; a new one
                    // reads the copied rows straight from the database.
                    m_dataBase = new DataContext(m_DatabaseConnection);
                    
                    //We have a new dataContext so all memoize queries are now stale
                    m_compiledGetValueQuery = null;

                }
            }
        }

        /// <summary>
        /// Replaces every row with the contents of values. The DELETE runs at once, while the
        /// inserts are queued on a fresh DataContext and written by SafeSubmit.
        /// </summary>
        void Copy<T>(Dictionary<int, MixerRow> values) where T : class, IMixerCalTable, new()
        {
            lock (m_DatabaseConnection)
            {

                // For example, table name "dbo.Mixer" becomes "[dbo].[Mixer]" in this statement.
                m_dataBase.ExecuteCommand("DELETE FROM " + QuoteTableName(m_InternalTableName));
                // The raw DELETE bypasses change tracking, so a new DataContext keeps entities
                // cached before it from being reused.
                m_dataBase = new DataContext(m_DatabaseConnection);
                Table<T> genericTable = m_dataBase.GetTable<T>();

                foreach (KeyValuePair<int, MixerRow> valuePair in values)
                {
                    T tableInsertEntry = new T();

                    tableInsertEntry.Index = valuePair.Key;
                    tableInsertEntry.LOHarmonic = valuePair.Value.LOHarmonic;
                    tableInsertEntry.Doubler = valuePair.Value.Doubler;
                    tableInsertEntry.MaxFreq = valuePair.Value.MaxFreq;
                    tableInsertEntry.MinFreq = valuePair.Value.MinFreq;
                    tableInsertEntry.CutoffMaxFreq = valuePair.Value.CutoffMaxFreq;
                    tableInsertEntry.CutoffMinFreq = valuePair.Value.CutoffMinFreq;
                    tableInsertEntry.LPFMaxLOFreq = valuePair.Value.LPFMaxLOFreq;
                    tableInsertEntry.LPFMinLOFreq = valuePair.Value.LPFMinLOFreq;
                    genericTable.InsertOnSubmit(tableInsertEntry);
                }
                SafeSubmit();
            }
        }

        //Quotes each part of a table name so it can be used in a SQL statement
        private static string QuoteTableName(string tableName)
        {
            // A null or empty name is returned unchanged, not bracketed.
            if (string.IsNullOrEmpty(tableName))
            {
                return tableName;
            }
            // Each dot-separated part is bracketed and any "]" inside it is doubled. For example,
            // "dbo.Mix]er" becomes "[dbo].[Mix]]er]".
            return string.Join(".", tableName.Split('.').Select(part => "[" + part.Replace("]", "]]") + "]"));
        }

        /// <summary>
        /// Raises ItemChanged once for each row stored in the database, with pending adds left out.
        /// The query runs inside the connection lock, and the events are raised after that lock is
        /// released.
        /// </summary>
        void NotifyAll<T>() where T : class, IMixerCalTable, new()
        {
            IQueryable<T> genericTable = from calfile in m_dataBase.GetTable<T>() select calfile;
            List<T> queryResult;
            lock (m_DatabaseConnection)
            {
                queryResult = genericTable.ToList();
            }

            foreach (T entry in queryResult)
            {
                MixerRow newValue = new MixerRow(entry.LOHarmonic, entry.Doubler, entry.MinFreq, entry.MaxFreq, entry.CutoffMinFreq, entry.CutoffMaxFreq, entry.LPFMinLOFreq, entry.LPFMaxLOFreq);
                SendItemChanged(entry.Index, newValue);
            }
        }

        //Returns the Indices in the database
        List<int> GetIndices<T>() where T : class, IMixerCalTable
        {
            // No ordering is applied to the database query. Pending keys are appended after the
            // database indices, and the result is a new list each time.
            List<int> retVal;
            Table<T> genericTable = m_dataBase.GetTable<T>();

            lock (m_DatabaseConnection)
            {
                retVal = (from calFile in genericTable select calFile.Index).ToList();
            }
            //Add any pending index
            m_pendingAdds.ToList().ForEach(row => retVal.Add(row.Key));

            return retVal;
        }

        object GetInternalTable<T>() where T : class, IMixerCalTable
        {
            // Returns the Table<T> typed as object, so callers going through reflection can get it
            // without knowing T.
            return m_dataBase.GetTable<T>();
        }

        /// <summary>
        /// An internal method that is used to send a notification when a value in the Mixer Calfile has changed
        /// </summary>
        private void SendItemChanged(int index, MixerRow value)
        {
            // With no subscribers nothing is raised, so sets still succeed with no handler
            // attached.
            if (ItemChanged != null)
            {
                ItemChanged(this, new MixerCalFileChangedEventArgs(index, value));
            }
        }
        #endregion

        #region "Overridden Members"
        //Loads the correct generic objects.
        protected override void Initialize()
        {
            // Runs its setup only while m_Initialized is false, and every accessor calls it under
            // m_Lock. The dynamic type and method bindings are therefore built on first use and
            // rebuilt only after m_Initialized is cleared.
            if (!m_Initialized)
            {
                m_dataBase = new DataContext(m_DatabaseConnection);

                // For example, file name "Mixer", extension "Cal" and current family "mixerYig"
                // give "MixerCal_mixerYig"; without a family in m_FamilyList the name stays
                // "MixerCal".
                string tableName = (m_FileName + m_FileNameExtension);
                if (m_FamilyList != null && m_CurrentFamily != null && m_FamilyList.Contains(m_CurrentFamily))
                {
                    tableName = (m_FileName + m_FileNameExtension + "_" + m_CurrentFamily);
                }

                // An unset column name falls back to DefaultValueColumn, or to "Value" when that
                // is null or empty. The emitted type below uses fixed column names.
                if(CurrentValueColumn == null)
                {
                    if(DefaultValueColumn == null || DefaultValueColumn.Equals(""))
                    {
                        CurrentValueColumn = "Value";
                    }
                    else
                    {
                        CurrentValueColumn = DefaultValueColumn;
                    }
                }
                m_GenCalTableType = BuildCalTableType(tableName);
                // GetMethod by name alone works only because there is a single GetFileRow;
                // MakeGenericMethod then closes it over the emitted type.
                MethodInfo GetRow = typeof(MixerCalFile).GetMethod("GetFileRow", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_GetRowGenericMethod = GetRow.MakeGenericMethod(m_GenCalTableType);

                MethodInfo SetRow = typeof(MixerCalFile).GetMethod("SetFileRow", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_SetRowGenericMethod = SetRow.MakeGenericMethod(m_GenCalTableType);

                MethodInfo AddNewIndexes = typeof(MixerCalFile).GetMethod("AddNewIndexes", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_AddNewIndexesGenericMethod = AddNewIndexes.MakeGenericMethod(m_GenCalTableType);

                // Copy has two overloads, so the parameter type list selects Copy(SqlConnection);
                // without it GetMethod would throw an AmbiguousMatchException.
                MethodInfo Copy = typeof(MixerCalFile).GetMethod("Copy", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(SqlConnection) }, null);
                m_CopyGenericMethod = Copy.MakeGenericMethod(m_GenCalTableType);

                MethodInfo NotifyAll = typeof(MixerCalFile).GetMethod("NotifyAll", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_NotifyAllGenericMethod = NotifyAll.MakeGenericMethod(m_GenCalTableType);

                MethodInfo _getIndices = typeof(MixerCalFile).GetMethod("GetIndices", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_GetIndicesGenericMethod = _getIndices.MakeGenericMethod(m_GenCalTableType);

                MethodInfo GetInternalTable = typeof(MixerCalFile).GetMethod("GetInternalTable", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_GetInternalTableGenericMethod = GetInternalTable.MakeGenericMethod(m_GenCalTableType);

                // Blank is private, so NonPublic alone is enough to find it.
                MethodInfo Blank = typeof(MixerCalFile).GetMethod("Blank", BindingFlags.NonPublic | BindingFlags.Instance);
                m_BlankGenericMethod = Blank.MakeGenericMethod(m_GenCalTableType);

                // The flag is set last, so if anything above throws, the next call starts the
                // setup over.
                m_Initialized = true;
            }
        }

        /// <summary>
        /// Drops rows added with addRow true that were never queued by AddNewIndexes; nothing in
        /// the database changes.
        /// </summary>
        protected override void ClearPendingAdds()
        {
            m_pendingAdds.Clear();
        }

        //Used in all the methods that take the ItemChanged event and consolidates 
        //all the checks for the event being null in one place.
        protected override bool ValidItemChangedHandler()
        {
            // True when at least one handler is attached to ItemChanged.
            return (ItemChanged != null);
        }

        #endregion

        #region "Private members for dynamic Table building"

        //Dynamically builds a class that represents the database table.
        //Returns a runtime type that has IMixerCalTable as an implemented
        //interface and represents a database table with an Index primary key
        //and the LOHarmonic, Doubler and frequency columns
        private Type BuildCalTableType(string tableName)
        {
            // Kept for Copy, which uses it in the SELECT, the DELETE and as the bulk-copy
            // destination.
            m_InternalTableName = tableName;

            //Create the Dynamic Type Definition
            AssemblyName dynamicAssemblyName = new AssemblyName("GenericCalTable");
            // Each call defines a new run-only dynamic assembly in the current AppDomain, and the
            // emitted type is named after the table.
            AppDomain myDomain = AppDomain.CurrentDomain;
            AssemblyBuilder myAsmBuilder = myDomain.DefineDynamicAssembly(dynamicAssemblyName,
               AssemblyBuilderAccess.Run);
            ModuleBuilder myModBuilder = myAsmBuilder.DefineDynamicModule(dynamicAssemblyName.Name);
            TypeBuilder tb = myModBuilder.DefineType(tableName, TypeAttributes.Public);
            // Implementing IMixerCalTable lets the emitted type satisfy the generic constraints of
            // the workers. BuildFieldAndProperty binds each accessor to the matching interface
            // method.
            tb.AddInterfaceImplementation(typeof(IMixerCalTable));
            //Now Emit all the members of the database as properties
            PropertyBuilder index = BuildFieldAndProperty(tb, "Index", typeof(int));
            // Each call emits a private field named m_ plus the property name, which matches the
            // Storage values given in the column attributes below.
            PropertyBuilder LOHarmonic = BuildFieldAndProperty(tb, "LOHarmonic", typeof(int));
            PropertyBuilder doubler = BuildFieldAndProperty(tb, "Doubler", typeof(bool));
            PropertyBuilder minFreq = BuildFieldAndProperty(tb, "MinFreq", typeof(double));
            PropertyBuilder maxFreq = BuildFieldAndProperty(tb, "MaxFreq", typeof(double));
            PropertyBuilder cutoffMinFreq = BuildFieldAndProperty(tb, "CutoffMinFreq", typeof(double));
            PropertyBuilder cutoffMaxFreq = BuildFieldAndProperty(tb, "CutoffMaxFreq", typeof(double));
            PropertyBuilder LPFMinLOFreq = BuildFieldAndProperty(tb, "LPFMinLOFreq", typeof(double));
            PropertyBuilder LPFMaxLOFreq = BuildFieldAndProperty(tb, "LPFMaxLOFreq", typeof(double));


            //Build the attributes for the whole definition first
            PropertyInfo[] attribProps = typeof(TableAttribute).GetProperties();
            // Attaches a TableAttribute built with tableName, so LINQ to SQL maps the emitted type
            // to that table.
            CustomAttributeBuilder TableAttributeBuilder = new CustomAttributeBuilder(
                    typeof(TableAttribute).GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                     new PropertyInfo[] { attribProps[0] }, new object[] { tableName });
            tb.SetCustomAttribute(TableAttributeBuilder);

            Type columnAttribType = typeof(ColumnAttribute);

            //Build each attribute for each property in the definition.
            //The calcFile index we match on
            CustomAttributeBuilder indexBuilder = new CustomAttributeBuilder(
                                 columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] { columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType"), columnAttribType.GetProperty("IsPrimaryKey") },
                 new object[] { "m_Index", "Int NOT NULL", true });
            // Index is the primary key and has no Name, so its column name is the property name.
            // Storage points LINQ to SQL at the private field instead of the setter.
            index.SetCustomAttribute(indexBuilder);

            //The lo harmonic property
            CustomAttributeBuilder LOHarmonicBuilder = new CustomAttributeBuilder(
                     columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] {columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "LOHarmonic", "m_LOHarmonic", "Int NOT NULL" });
            // DbType sets the SQL type and nullability, here a non-null int column named
            // LOHarmonic.
            LOHarmonic.SetCustomAttribute(LOHarmonicBuilder);

            //The doubler property
            CustomAttributeBuilder doublerBuilder = new CustomAttributeBuilder(
                                 columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] {  columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "Doubler", "m_Doubler", "Bit NOT NULL" });
            // A SQL bit column maps to the bool property.
            doubler.SetCustomAttribute(doublerBuilder);

            //The minFreq property
            CustomAttributeBuilder minFreqBuilder = new CustomAttributeBuilder(
                                 columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] {  columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "MinFreq", "m_MinFreq", "Float NOT NULL" });
            // A SQL float column maps to the double property; the same mapping is used for all six
            // frequency columns.
            minFreq.SetCustomAttribute(minFreqBuilder);

            //The maxFreq property
            CustomAttributeBuilder maxFreqBuilder = new CustomAttributeBuilder(
                                 columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] { columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "MaxFreq", "m_MaxFreq", "Float NOT NULL" });
            // MaxFreq is a non-null float column with backing field m_MaxFreq.
            maxFreq.SetCustomAttribute(maxFreqBuilder);

            //The cutoffMinFreq property

            CustomAttributeBuilder cutoffMinFreqBuilder = new CustomAttributeBuilder(
                     columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] {  columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "CutoffMinFreq", "m_CutoffMinFreq", "Float NOT NULL" });
            // CutoffMinFreq is a non-null float column with backing field m_CutoffMinFreq.
            cutoffMinFreq.SetCustomAttribute(cutoffMinFreqBuilder);

            //The cutoffMaxFreq property
            CustomAttributeBuilder cutoffMaxFreqBuilder = new CustomAttributeBuilder(
                                 columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] {  columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "CutoffMaxFreq", "m_CutoffMaxFreq", "Float NOT NULL" });
            // CutoffMaxFreq is a non-null float column with backing field m_CutoffMaxFreq.
            cutoffMaxFreq.SetCustomAttribute(cutoffMaxFreqBuilder);

            //The LPFMinLOFreq property

            CustomAttributeBuilder LPFMinLOFreqBuilder = new CustomAttributeBuilder(
                                 columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] {  columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "LPFMinLOFreq", "m_LPFMinLOFreq", "Float NOT NULL" });
            // LPFMinLOFreq is a non-null float column with backing field m_LPFMinLOFreq.
            LPFMinLOFreq.SetCustomAttribute(LPFMinLOFreqBuilder);

            //The LPFMaxLOFreq property

            CustomAttributeBuilder LPFMaxLOFreqBuilder = new CustomAttributeBuilder(
                                 columnAttribType.GetConstructor(Type.EmptyTypes), new object[] { }, // no constructor arguments
                 new PropertyInfo[] {  columnAttribType.GetProperty("Name"), columnAttribType.GetProperty("Storage"), columnAttribType.GetProperty("DbType") },
                 new object[] { "LPFMaxLOFreq", "m_LPFMaxLOFreq", "Float NOT NULL" });
            // LPFMaxLOFreq is a non-null float column with backing field m_LPFMaxLOFreq.
            LPFMaxLOFreq.SetCustomAttribute(LPFMaxLOFreqBuilder);


            // CreateType must come after every attribute is attached, because a TypeBuilder cannot
            // be changed once its type has been created.
            return tb.CreateType();
        }


        //Emits a backing field and a LINQ enabled property
        PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
        {
            //Define the backing store first

            FieldBuilder fb = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);

            //Now Emit this as the property
            PropertyBuilder pb = tb.DefineProperty(name, System.Reflection.PropertyAttributes.None, fieldType, null);

            //the set property
            MethodBuilder myMethodSetBuilder =
                 tb.DefineMethod("set_" + name,
                           MethodAttributes.Public |
                           MethodAttributes.SpecialName |
                           MethodAttributes.Virtual |
                           MethodAttributes.NewSlot |
                           MethodAttributes.HideBySig,
                            typeof(void), new Type[] { fieldType });
            // Virtual, NewSlot and HideBySig let these accessors implement the interface methods.
            // The setter body just stores its argument in the backing field.
            ILGenerator setIL = myMethodSetBuilder.GetILGenerator();
            // Method body
            setIL.Emit(OpCodes.Ldarg_0); // this
            setIL.Emit(OpCodes.Ldarg_1); // argument
            setIL.Emit(OpCodes.Stfld, fb);
            setIL.Emit(OpCodes.Ret);

            // Map the method bodies to the property.
            pb.SetSetMethod(myMethodSetBuilder);
            // Binds the setter to the interface's set_ accessor of the same name. If the interface
            // has no such accessor, GetMethod returns null and DefineMethodOverride throws.
            tb.DefineMethodOverride(myMethodSetBuilder, typeof(IMixerCalTable).GetMethod("set_" + name));



            //now, the getter

            MethodBuilder myMethodGetBuilder = tb.DefineMethod(
                 "get_" + name,
                 MethodAttributes.Public |
                           MethodAttributes.SpecialName |
                           MethodAttributes.Virtual |
                           MethodAttributes.NewSlot |
                           MethodAttributes.HideBySig,
                 fieldType, new Type[0]);
            // The getter body loads this, reads the backing field and returns it.
            ILGenerator getIL = myMethodGetBuilder.GetILGenerator();
            getIL.Emit(OpCodes.Ldarg_0);
            getIL.Emit(OpCodes.Ldfld, fb);
            getIL.Emit(OpCodes.Ret);

            pb.SetGetMethod(myMethodGetBuilder);
            // Binds the getter to the interface's get_ accessor, as was done for the setter.
            tb.DefineMethodOverride(myMethodGetBuilder, typeof(IMixerCalTable).GetMethod("get_" + name));

            // The PropertyBuilder is returned so the caller can attach the LINQ to SQL column
            // attribute to it.
            return pb;
        }
        #endregion
	}
}
