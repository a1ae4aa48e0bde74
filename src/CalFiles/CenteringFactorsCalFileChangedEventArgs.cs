using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class CenteringFactorsCalFileChangedEventArgs
    {
        //This class is used to describe the data changed event handler function(s) found in the CenteringFactorsCalFile class.
        
        private Int32 m_Index;
        /// <summary>
        /// Null when made with the parameterless constructor; Index is then 0.
        /// </summary>
        private CenteringFactorsCalFile.CalRow m_Value;
        
        public Int32 Index { get { return m_Index; } }
        public CenteringFactorsCalFile.CalRow Value { get { return m_Value; } }
        public CenteringFactorsCalFileChangedEventArgs()
            : base()
        {
        }
        
        public CenteringFactorsCalFileChangedEventArgs(Int32 indexIn, CenteringFactorsCalFile.CalRow valueIn)
            : base()
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }
    }
}
