/*
 * Defines one row of the DDSStandardSpurData table in three shapes: a LINQ to SQL mapped class
 * whose properties are backed by the private fields that each Column attribute names, a plain
 * value row with public fields and value equality, and event arguments that pair an index with
 * such a value row. The implicit conversion copies the five data columns of a mapped row into a
 * value row and leaves Index behind, so value rows carry and compare only those five columns.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    [Table(Name = "DDSStandardSpurData")]
    public class DDSStandardSpurDataCalTable
    {

        private int m_Index;

        private double m_SpurLoLimitDdsFreq;

        private double m_SpurHiLimitDdsFreq;

        private int m_SpurDdsHarm;

        private int m_SpurClkHarm;

        private int m_AvoidXOnly;

        /// <summary>
        /// IsPrimaryKey makes Index the key LINQ to SQL uses to identify a row; every column is
        /// declared NOT NULL, matching the non-nullable int and double properties.
        /// </summary>
        [Column(Storage = "m_Index", IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int Index
        {
            get
            {
                return this.m_Index;
            }
            set
            {
                this.m_Index = value;
            }
        }

        [Column(Storage = "m_SpurLoLimitDdsFreq", DbType = "Float NOT NULL")]
        public double SpurLoLimitDdsFreq
        {
            get
            {
                return this.m_SpurLoLimitDdsFreq;
            }
            set
            {
                this.m_SpurLoLimitDdsFreq = value;
            }
        }

        [Column(Storage = "m_SpurHiLimitDdsFreq", DbType = "Float NOT NULL")]
        public double SpurHiLimitDdsFreq
        {
            get
            {
                return this.m_SpurHiLimitDdsFreq;
            }
            set
            {
                this.m_SpurHiLimitDdsFreq = value;
            }
        }

        [Column(Storage = "m_SpurDdsHarm", DbType = "Int NOT NULL")]
        public int SpurDdsHarm
        {
            get
            {
                return this.m_SpurDdsHarm;
            }
            set
            {
                this.m_SpurDdsHarm = value;
            }
        }

        [Column(Storage = "m_SpurClkHarm", DbType = "Int NOT NULL")]
        public int SpurClkHarm
        {
            get
            {
                return this.m_SpurClkHarm;
            }
            set
            {
                this.m_SpurClkHarm = value;
            }
        }

        [Column(Storage = "m_AvoidXOnly", DbType = "Int NOT NULL")]
        public int AvoidXOnly
        {
            get
            {
                return this.m_AvoidXOnly;
            }
            set
            {
                this.m_AvoidXOnly = value;
            }
        }
    }

    /// <summary>
    /// IEquatable&lt;object&gt; is met by the Equals(object) override below; the row holds no
    /// index, only the five data columns.
    /// </summary>
    public class DDSStandardSpurDataCalRow : IEquatable<object>
    {
        public double SpurLoLimitDdsFreq;
        public double SpurHiLimitDdsFreq;
        public int SpurDdsHarm;
        public int SpurClkHarm;
        public int AvoidXOnly;

        public DDSStandardSpurDataCalRow()
        {
            this.SpurLoLimitDdsFreq = 0.0;
            this.SpurHiLimitDdsFreq = 0.0;
            this.SpurDdsHarm = 0;
            this.SpurClkHarm = 0;
            this.AvoidXOnly = 0;
        }

        public DDSStandardSpurDataCalRow(double spurLoLimitDdsFreq, double spurHiLimitDdsFreq, int spurDdsHarm, int spurClkHarm, int avoidXOnly)
        {
            this.SpurLoLimitDdsFreq = spurLoLimitDdsFreq;
            this.SpurHiLimitDdsFreq = spurHiLimitDdsFreq;
            this.SpurDdsHarm = spurDdsHarm;
            this.SpurClkHarm = spurClkHarm;
            this.AvoidXOnly = avoidXOnly;
        }

        /// <summary>
        /// Being implicit, a mapped table row can be assigned straight to a
        /// DDSStandardSpurDataCalRow variable; a null inVal throws NullReferenceException when its
        /// first property is read.
        /// </summary>
        public static implicit operator DDSStandardSpurDataCalRow(DDSStandardSpurDataCalTable inVal)
        {
            DDSStandardSpurDataCalRow val = new DDSStandardSpurDataCalRow(inVal.SpurLoLimitDdsFreq, inVal.SpurHiLimitDdsFreq, inVal.SpurDdsHarm, inVal.SpurClkHarm, inVal.AvoidXOnly);
            return val;
        }

        public override bool Equals(object obj)
        {
            // The is test also accepts a class derived from this one, compared by the same five
            // fields.
            if (obj == null || !(obj is DDSStandardSpurDataCalRow))
            {
                return false;
            }

            var lThis = obj as DDSStandardSpurDataCalRow;

            // Comparison is exact: the doubles use ==, so values that differ only by rounding are
            // unequal, and a NaN field makes a row unequal even to itself.
            if ((SpurLoLimitDdsFreq == lThis.SpurLoLimitDdsFreq)
                && (SpurHiLimitDdsFreq == lThis.SpurHiLimitDdsFreq)
                && (SpurDdsHarm == lThis.SpurDdsHarm)
                && (SpurClkHarm == lThis.SpurClkHarm)
                && (AvoidXOnly == lThis.AvoidXOnly))
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // XOR of the five field hashes; the leading 0 changes nothing. XOR ignores order, so
            // two rows that swap values between fields hash alike: SpurDdsHarm 1 and SpurClkHarm 2
            // against 2 and 1 both give 1 ^ 2 = 3 for that pair, with the other fields equal.
            return
                0 ^
                    SpurLoLimitDdsFreq.GetHashCode() ^
                    SpurHiLimitDdsFreq.GetHashCode() ^
                    SpurDdsHarm.GetHashCode() ^
                    SpurClkHarm.GetHashCode() ^
                    AvoidXOnly.GetHashCode()
                    ;
        }
    };

    /// <summary>
    /// Pairs an index with a DDSStandardSpurDataCalRow; the parameterless constructor leaves Index
    /// at 0 and Value null until they are set.
    /// </summary>
    public class DDSLOSpurDataChangedEventArgs
    {
        private int m_Index;
        private DDSStandardSpurDataCalRow m_Value;

        public int Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        public DDSStandardSpurDataCalRow Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public DDSLOSpurDataChangedEventArgs()
        {
        }

        public DDSLOSpurDataChangedEventArgs(int indexIn, DDSStandardSpurDataCalRow valueIn)
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }
    }

}
