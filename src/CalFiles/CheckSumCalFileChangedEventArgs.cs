using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Represents the parameters of a checksum cal file change.
    /// </summary>
    public class CheckSumCalFileChangedEventArgs
    {
        private int m_Index;
        /// <summary>
        /// Holds the reference passed to the constructor, which is not copied, so later edits to
        /// that row show through this property.
        /// </summary>
        private CheckSumCalFile.CalRow m_Value;

        /// <summary>
        /// Index of the changed row.
        /// </summary>
        public int Index
        {
            get { return m_Index; }
        }
        
        /// <summary>
        /// The changed row.
        /// </summary>
        public CheckSumCalFile.CalRow Value
        {
            get { return m_Value; }
        }

        /// <summary>
        /// Basic Constructor
        /// </summary>
        public CheckSumCalFileChangedEventArgs()
        {
            
        }

        /// <summary>
        /// Another constructor
        /// </summary>
        /// <param name="indexIn">Index to be set.</param>
        /// <param name="valueIn">Row to be set.</param>
        public CheckSumCalFileChangedEventArgs(int indexIn, CheckSumCalFile.CalRow valueIn)
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }
    }
}
