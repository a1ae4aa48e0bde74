using System;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Reflection.Emit;


namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Carries the index and value of a changed item
    /// in a cal table with string indices and string values.
    /// </summary>
    public class StringCalFileChangedEventArgs
    {
        #region Properties
        /// <summary>
        /// Carries a string index and a string value, where the integer tables carry ints.
        /// </summary>
        private string m_Index;
        public string Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }
        private string m_Value;
        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
        #endregion
        /// <summary>
        /// Both properties stay null until they are set.
        /// </summary>
        public StringCalFileChangedEventArgs()
            : base()
        {
            return;
        }
        /// <summary>
        /// Creates the arguments for the given index and value.
        /// </summary>
        /// <param name="indexIn"></param>
        /// <param name="valueIn"></param>
        public StringCalFileChangedEventArgs(string indexIn, string valueIn)
            : base()
        {
            // Values are stored as given; a null index or value is allowed.
            m_Index = indexIn;
            m_Value = valueIn;
        }
    }
}
