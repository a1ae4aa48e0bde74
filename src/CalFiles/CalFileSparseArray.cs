/*
 * Caches values of a BasicCalFile lazily per index, falling back to the base array's file read on
 * a miss. PreCache seeds entries without overwriting ones already cached. The ItemChanged handler
 * refreshes only indices that are already cached, so changes to unread indices are picked up on
 * their first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class CalFileSparseArray : CalFileBasicArray
    {
        private BasicCalFile.ItemChangedEventHandler m_evHandler;
        private Dictionary<int, double> m_cache = new Dictionary<int,double>();

        public CalFileSparseArray(BasicCalFile calFileIn) : base(calFileIn)
        {
            m_evHandler = new BasicCalFile.ItemChangedEventHandler(ValueChangeCallback);
            ((BasicCalFile)_calFile).ItemChanged += m_evHandler;
        }
        
        public override void DisconnectCalFile()
        {
            if (m_evHandler != null)
            {
                ((BasicCalFile)_calFile).ItemChanged -= m_evHandler;
                m_evHandler = null;
            }
        }

        public void PreCache(Dictionary<int,double> seed)
        {
            foreach (var i in seed)
            {
                if (!m_cache.ContainsKey(i.Key))
                {
                    m_cache.Add(i.Key, i.Value);
                }
            }
        }

        public override double GetValue(int index)
        { 
            double temp;
            if (!m_cache.TryGetValue(index, out temp))
            {
                temp = base.GetValue(index);
                // Whatever the file returns is cached, including NaN, so a missing index is not
                // read from the file again.
                m_cache.Add(index, temp);
            }
            return temp;
        }

        private void ValueChangeCallback(object sender, CalFileChangedEventArgs e)
        {
            if( m_cache.ContainsKey( e.Index )  )
                m_cache[e.Index] = e.Value;
        }
    }

}
