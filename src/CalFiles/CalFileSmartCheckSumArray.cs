/*
 * Caches whole CheckSumCalFile rows per index instead of single doubles. GetValue caches whatever
 * GetRow returns, and the indexer throws IndexOutOfRangeException for rows whose RowFound is
 * false. PreCache reloads every pair from GetTable. An ItemChanged handler replaces or adds rows
 * as the file reports changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class CalFileSmartCheckSumArray : CalFileBaseArray
    {
        private CheckSumCalFile.ItemChangedEventHandler m_evHandler;
        private Dictionary<int, CheckSumCalFile.CalRow> m_Cache;

        public CalFileSmartCheckSumArray(CheckSumCalFile inCalFile)
            : base(inCalFile)
        {
            m_evHandler = new CheckSumCalFile.ItemChangedEventHandler(SmartItemChanged);
            ((CheckSumCalFile)_calFile).ItemChanged += m_evHandler;
            m_Cache = new Dictionary<int, CheckSumCalFile.CalRow>();
        }

        public override void DisconnectCalFile()
        {
            if (m_evHandler != null)
            {
                ((CheckSumCalFile)_calFile).ItemChanged -= m_evHandler;
                m_evHandler = null;
                // The cache is cleared only while a handler is still attached. A second call
                // therefore leaves in place any rows read since the first call.
                m_Cache.Clear();
            }
        }

        public virtual CheckSumCalFile.CalRow this[int index]
        {
            get
            {
                CheckSumCalFile.CalRow calRow = GetValue(index);
                if (!calRow.RowFound)
                    throw (new IndexOutOfRangeException("Index was not found in the cal file"));
                return calRow;
            }
        }

        public virtual CheckSumCalFile.CalRow GetValue(int index)
        {
            CheckSumCalFile.CalRow calRow;
            // Unlike the double-valued array, a not-found row is cached too. Later reads of that
            // index keep returning it until an ItemChanged event or PreCache replaces it.
            if (!m_Cache.TryGetValue(index, out calRow))
            {
                calRow = ((CheckSumCalFile)_calFile).GetRow(index);
                m_Cache.Add(index, calRow);
                return calRow;
            }
            else
            {
                return calRow;
            }
        }

        public void PreCache()
        {
            if (m_Cache.Count > 0)
            {
                m_Cache.Clear();
            }
            foreach (KeyValuePair<int, CheckSumCalFile.CalRow> pair in ((CheckSumCalFile)_calFile).GetTable())
            {
                m_Cache.Add(pair.Key, pair.Value);
            }
        }

        public int[] indices
        {
            get { return System.Linq.Enumerable.ToArray(m_Cache.Keys); }
        }

        private void SmartItemChanged(object sender, CheckSumCalFileChangedEventArgs e)
        {
            int index = e.Index;
            CheckSumCalFile.CalRow value = e.Value;
            if (m_Cache.ContainsKey(index))
            {
                // Remove followed by Add replaces the row. A row that compares equal leaves the
                // cache untouched.
                if( m_Cache[index] != value )
                {
                    m_Cache.Remove(index);
                    m_Cache.Add(index, value);
                }
            }
            else
            {
                m_Cache.Add(index, value);
            }
        }

    }
}
