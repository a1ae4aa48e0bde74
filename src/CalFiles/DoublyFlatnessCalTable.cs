/*
 * Maps one row of the YtfDoublyFlatnessValues table for LINQ to SQL, and defines the index-free
 * row value handed to callers and the event arguments that carry both. DoublyFlatnessCalTable is
 * the tracked entity, whose primary key is Index plus Band. DoublyFlatnessCalRow copies the
 * measured fields through an implicit conversion, so editing a row never touches the entity.
 * DoublyFlatnessCalFileChangedEventArgs pairs a row with its index.
 */
using System;

using System.Data.Linq.Mapping;
using System.Data.Linq;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    [Table(Name = "YtfDoublyFlatnessValues")]
    public class DoublyFlatnessCalTable 
    {
        #region Private Data Members

        private int m_Index;
        private double m_AlignmentTime;
        private double m_CenterFreq;
        private double m_DeltaCenter;
        private double m_CenterGain;
        private double m_DeltaPeak;
        private double m_PeakGain;
        private double m_Ripple;
        private int m_Band;

        #endregion

        #region Public Properties

        /// <summary>
        /// Storage names the backing field, so LINQ to SQL reads and writes m_Index directly rather
        /// than through the property.
        /// </summary>
        [Column(Storage = "m_Index", DbType = "Int NOT NULL", IsPrimaryKey = true)]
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

        [Column(Storage = "m_AlignmentTime", DbType = "Float NOT NULL")]
        public double AlignmentTime
        {
            get
            {
                return m_AlignmentTime;
            }
            set
            {
                m_AlignmentTime = value;
            }
        }

        [Column(Storage = "m_CenterFreq", DbType = "Float NOT NULL")]
        public double CenterFreq
        {
            get
            {
                return m_CenterFreq;
            }
            set
            {
                m_CenterFreq = value;
            }
        }

        [Column(Storage = "m_DeltaCenter", DbType = "Float NOT NULL")]
        public double DeltaCenter
        {
            get
            {
                return m_DeltaCenter;
            }
            set
            {
                m_DeltaCenter = value;
            }
        }

        [Column(Storage = "m_CenterGain", DbType = "Float NOT NULL")]
        public double CenterGain
        {
            get
            {
                return m_CenterGain;
            }
            set
            {
                m_CenterGain = value;
            }
        }

        [Column(Storage = "m_DeltaPeak", DbType = "Float NOT NULL")]
        public double DeltaPeak
        {
            get
            {
                return m_DeltaPeak;
            }
            set
            {
                m_DeltaPeak = value;
            }
        }

        [Column(Storage = "m_PeakGain", DbType = "Float NOT NULL")]
        public double PeakGain
        {
            get
            {
                return m_PeakGain;
            }
            set
            {
                m_PeakGain = value;
            }
        }

        [Column(Storage = "m_Ripple", DbType = "Float NOT NULL")]
        public double Ripple
        {
            get
            {
                return m_Ripple;
            }
            set
            {
                m_Ripple = value;
            }
        }

        /// <summary>
        /// IsPrimaryKey is also set on Index, so the key is the pair Index and Band, and the same
        /// Index may appear once for each band.
        /// </summary>
        [Column(Storage = "m_Band", DbType = "Int NOT NULL", IsPrimaryKey = true)]
        public int Band
        {
            get
            {
                return m_Band;
            }
            set
            {
                m_Band = value;
            }
        }

        #endregion

        #region Construnctor

        public DoublyFlatnessCalTable()
        {
        }

        #endregion
    }

    /// <summary>
    /// A detached copy of one table row without its Index; the index travels beside it, as a
    /// dictionary key or in the event arguments.
    /// </summary>
    public class DoublyFlatnessCalRow : IComparable
    {
        public double AlignmentTime;
        public double CenterFreq;
        public double DeltaCenter;
        public double CenterGain;
        public double DeltaPeak;
        public double PeakGain;
        public double Ripple;
        public Int32 Band;

        public DoublyFlatnessCalRow(double time, double centerFreq, double deltaCenter, double centerGain,
            double deltaPeak, double peakGain, double ripple, Int32 band)
        {
            //set all the public members
            AlignmentTime = time;
            CenterFreq = centerFreq;
            DeltaCenter = deltaCenter;
            CenterGain = centerGain;
            DeltaPeak = deltaPeak;
            PeakGain = peakGain;
            Ripple = ripple;
            Band = band;
        }

        /// <summary>
        /// Copies every mapped column except Index; a null entity throws NullReferenceException.
        /// Being implicit, it also serves the explicit casts written elsewhere.
        /// </summary>
        public static implicit operator DoublyFlatnessCalRow(DoublyFlatnessCalTable inVal)
        { 
            return new DoublyFlatnessCalRow(inVal.AlignmentTime,inVal.CenterFreq,inVal.DeltaCenter,inVal.CenterGain,inVal.DeltaPeak,inVal.PeakGain,inVal.Ripple,inVal.Band);
        }

        /// <summary>
        /// Example: a band 1 row at 5e9 sorts before a band 2 row at 3e9 because the bands differ,
        /// while two band 1 rows compare by frequency. The exact type check rejects subclasses with
        /// ArgumentException, and a null obj throws NullReferenceException from GetType.
        /// </summary>
        public int CompareTo(Object obj)
        {
            //if object type is a row type, then do the compare
            if (obj.GetType() == typeof(DoublyFlatnessCalRow))
            {
                DoublyFlatnessCalRow thisObj = obj as DoublyFlatnessCalRow;

                //compare by band first, then by center frequency
                if (this.Band == thisObj.Band)
                {
                    return this.CenterFreq.CompareTo(thisObj.CenterFreq);
                }
                else
                {
                    return this.Band.CompareTo(thisObj.Band);
                }
            }
            else
            {
                //throw an exception
                throw new ArgumentException("Object is not a YtfAlignResult");
            }
        }

    }

    public class DoublyFlatnessCalFileChangedEventArgs
    {
        #region Private Members
        private Int32 m_Index;
        private DoublyFlatnessCalRow m_Value;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves Index at 0 and Value null until the properties are set.
        /// </summary>
        public DoublyFlatnessCalFileChangedEventArgs()
        {
        }

        public DoublyFlatnessCalFileChangedEventArgs(Int32 indexIn, DoublyFlatnessCalRow valueIn)
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }
        #endregion

        #region Properties
        public Int32 Index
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

        public DoublyFlatnessCalRow Value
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
        #endregion
    }
}
