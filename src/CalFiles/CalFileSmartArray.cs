/*
 * Caches cal-file values per index in a dictionary. Entries are filled lazily on first read, or
 * all at once through PreCache. A handler on ItemChanged keeps cached entries current and also
 * adds indices that were never read. The indexer turns a NaN result into IndexOutOfRangeException,
 * while GetValue returns NaN as is. After DisconnectCalFile removes the handler, the cache stops
 * tracking changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class CalFileSmartArray : CalFileBasicArray
    {
        private BasicCalFile.ItemChangedEventHandler m_evHandler;
        private Dictionary<int, double> m_Cache;

        public CalFileSmartArray(BasicCalFile inCalFile) : base(inCalFile)
        {
            m_evHandler = new BasicCalFile.ItemChangedEventHandler(SmartItemChanged);
            ((BasicCalFile)_calFile).ItemChanged += m_evHandler;
            m_Cache = new Dictionary<int, double>();
        }

        public override void DisconnectCalFile()
        {
            if( m_evHandler != null )
            {
                ((BasicCalFile)_calFile).ItemChanged -= m_evHandler;  
                m_evHandler = null;
            }
        }

        public override double this[int index] 
        { 
            get {
                double v = GetValue(index);
                if ( Double.IsNaN(v) )
                    throw ( new IndexOutOfRangeException("Index was not found in the cal file") );
                return v; }
        }
        
        public override double GetValue(int index)
        { 
            if( !m_Cache.ContainsKey(index) )
            {
                double temp = ((BasicCalFile)_calFile).GetValue(index);
                // NaN marks a missing index. It is returned without being cached, so a later read
                // asks the file again.
                if (Double.IsNaN(temp)) return temp;
                
                m_Cache.Add(index, temp);
                return temp;
            }
            else
            {
                return m_Cache[index];
            }
        }

        public void PreCache()
        {
            if (m_Cache.Count > 0)
            {
                // Clearing first keeps Add from throwing on indices that are already cached.
                m_Cache.Clear();
            }
            foreach (int index in ((BasicCalFile)_calFile).Indices)
            {
                m_Cache.Add(index, ((BasicCalFile)_calFile)[index]);
            }
        }

        public int[] indices
        {
            get { return System.Linq.Enumerable.ToArray(m_Cache.Keys); }
        }

		private void SmartItemChanged( object sender, CalFileChangedEventArgs e)
		{
			int index = e.Index;
			double value = e.Value;
			// Unknown indices are added here, so change events can grow the cache beyond what was
			// read.
			if ( m_Cache.ContainsKey( index ) )
			{
				if ( m_Cache[index] != value )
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
