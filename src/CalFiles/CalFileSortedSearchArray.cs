/*
 * Copies the first size values of a BasicCalFile into an array and tracks the length of its
 * leading strictly increasing run. Binary searches cover only that run. BinarySearchNearestIndex
 * turns a value into a fractional index by linear interpolation between neighbouring entries. An
 * ItemChanged handler writes in-range changes into the array and recomputes the run length after
 * each one.
 */
using System;
using System.Linq;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class CalFileSortedSearchArray : CalFileBasicArray
    {
        private BasicCalFile.ItemChangedEventHandler m_evHandler;
        private int m_maxSortSize;
        private double[] m_cache;
        /// <summary>
        /// Starts from the cal file's values (NaN for a missing index) and their sorted run. Size 0
        /// makes FindMaxSortedSize throw on the first event.
        /// </summary>
        public CalFileSortedSearchArray(BasicCalFile calFileIn, int size): base(calFileIn)
        {
            m_evHandler = new BasicCalFile.ItemChangedEventHandler(ValueChangeCallback);
            ((BasicCalFile)_calFile).ItemChanged += m_evHandler;
            m_cache = new double[size];
            for (int index = 0; index < size; index++)
            {
                m_cache[index] = calFileIn.GetValue(index);
            }
            m_maxSortSize = size > 0 ? FindMaxSortedSize() : 0;
        }

        public override void DisconnectCalFile()
        {
            if (m_evHandler != null)
            {
                ((BasicCalFile)_calFile).ItemChanged -= m_evHandler;
                m_evHandler = null;
            }
        }

        public int MaxSortSize { get { return m_maxSortSize; } }
   
        public override double GetValue(int index) 
        { 
            return m_cache[index]; 
        }

        public int BinarySearch(double value)
        {
            return Array.BinarySearch(m_cache, 0, m_maxSortSize, value);
        }

        public double BinarySearchNearestIndex(double value)
        {
            int i = BinarySearch(value);
            if (i < 0)
            {
                i = ~i;
                // Values beyond the sorted run clamp to its last index, and values below its first
                // entry clamp to 0.
                if (i >= m_maxSortSize)
                {
                    return m_maxSortSize - 1;
                }
                else if (i <= 0)
                {
                    return 0;
                }
                else
                {
                    // Example: with entries 1, 3, 7 and value 5, the insertion point is 2, so the
                    // result is 1 + (5-3)/(7-3) = 1.5.
                    int x1 = i - 1;
                    double y1 = m_cache[x1];
                    double divisor = m_cache[i] - y1;
                    double dividend = value - y1;
                    double percentX = divisor != 0 ? dividend / divisor : 1;
                    return x1 + percentX;
                }
            }
            else
            {
                return i;
            }
        }

        private void ValueChangeCallback(object sender, CalFileChangedEventArgs e)
        {
            // Changes to indices past the copied size are ignored.
            if( e.Index < m_cache.Length)
            { 
                m_cache[e.Index] = e.Value;
                m_maxSortSize = FindMaxSortedSize();
            }
        }


        private int FindMaxSortedSize()
        {
            int ret = 0;
            double lastVal = m_cache[0];
            for (int i = 1; i < m_cache.Length; i++)
            {
                double v = m_cache[i];
                // This test also stops at NaN, because every comparison with NaN is false.
                // Example: 2, 4, 4, 9 gives a run length of 2.
                if (!(v > lastVal)) break;
                ret = i;
                lastVal = v;
            }
            return ret + 1;
        }
    }

}
