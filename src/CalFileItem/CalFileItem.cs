/*
 * Wraps one indexed entry of a BasicCalFile so callers can read and write it through Value. Writes
 * always go straight to the cal file with SetValue. Without caching, every read asks the file.
 * With caching, the first read fetches the value under a lock and subscribes to ItemChanged, and
 * later change events for this index overwrite the cached copy.
 */
using Agilent.SAPhysics.AlignData.CalFiles;

namespace Agilent.SAPhysics.AlignData.CalFileItem
{
    public class CalFileItem
    {
        private BasicCalFile m_calFile;
        private int m_index;
        private bool m_cacheEnable;
        private double m_cacheValue;
        private bool m_cached;
        private object m_Lock;

        public CalFileItem(BasicCalFile calFileIn, int indexIn, bool cacheEnableIn) 
        { 
            m_calFile = calFileIn; 
            m_index = indexIn;
            m_cacheEnable = cacheEnableIn;
            m_cached = false;
            if (m_cacheEnable)
            {
                // The lock object exists only when caching is enabled at construction. EnableCache
                // creates it later otherwise, because the cached getter locks on it.
                m_Lock = new object();
            }
        }

        public double Value
        {
            get
            {
                if (m_cacheEnable)
                {
                    lock (m_Lock)
                    {
                        if (m_cached) return m_cacheValue;
                        m_cacheValue = m_calFile.GetValue(m_index);
                        // This subscription runs only on the first cached read, because m_cached
                        // is never reset, so each item registers its handler once.
                        m_calFile.ItemChanged += new BasicCalFile.ItemChangedEventHandler(m_calFile_ItemChanged);
                        m_cached = true;
                        return m_cacheValue;
                    }
                }
                else
                {
                    return m_calFile.GetValue(m_index);
                }
            }
            set
            {
                m_calFile.SetValue( m_index, value, false);
            }
        }

        public void EnableCache()
        {
            if (m_Lock == null)
            {
                m_Lock = new object();
            }
            this.m_cacheEnable = true;
        }

        void m_calFile_ItemChanged(object sender, CalFileChangedEventArgs e)
        {
             // Events for other indices are ignored. A matching event replaces the cached value,
             // so the next read returns it without asking the file.
             if (e.Index == m_index)
             {
                 m_cacheValue = e.Value;
             }
        }
    }
}
