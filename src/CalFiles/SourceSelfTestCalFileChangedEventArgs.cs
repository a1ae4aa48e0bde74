/*
 * Carries a row index and a SourceSelfTestCalFile.CalRow as a read-only pair, filled once by the
 * constructor.
 */
namespace Agilent.SAPhysics.AlignData.CalFiles
{
    using System;
    using System.Data.Linq;
    using System.Data.SqlClient;
    using System.Linq.Expressions;

    public class SourceSelfTestCalFileChangedEventArgs
    {
        /// <summary>
        /// Fixed at construction, since no setter exists.
        /// </summary>
        private int m_Index;
        private SourceSelfTestCalFile.CalRow m_Value;

        public int Index
        {
            get { return this.m_Index; }
        }

        public SourceSelfTestCalFile.CalRow Value
        {
            get { return this.m_Value; }
        }

        /// <summary>
        /// Leaves Index at 0 and Value null, because only the two-argument constructor sets them.
        /// </summary>
        public SourceSelfTestCalFileChangedEventArgs()
            : base()
        {
        }

        public SourceSelfTestCalFileChangedEventArgs(int indexIn, SourceSelfTestCalFile.CalRow valueIn)
        {
            this.m_Index = indexIn;
            this.m_Value = valueIn;
        }
    }
}
