/*
 * Carries an integer index and its string value for a change notification. The constructor or the
 * properties write the private fields directly, with no checks.
 */
using System;
using System.Data.SqlClient;
using System.Data.Linq;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    #region Delegates and Events

    public class StringValueCalFileChangedEventArgs
    {
        private int m_Index;
        private string m_Value;

        public int Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        /// <summary>
        /// Leaves Index at 0 and Value null until they are assigned.
        /// </summary>
        public StringValueCalFileChangedEventArgs()
        {

        }

        public StringValueCalFileChangedEventArgs(int indexIn, string valueIn)
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }
    }
    #endregion // Delegates and Events
}; //namespace Agilent.SAPhysics.AlignData.CalFiles{
