/*
 * Defines the exception thrown by CalRow's non-nullable getters when a column value is null. Also
 * defines the event-argument type that carries an index and its CalRow to ItemChanged handlers.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Xml.XPath;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection.Emit;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class NullValueException : Exception
    {

        #region Constructor

        public NullValueException()
        {
        }

        public NullValueException(String message)
            : base(message)
        {
        }

        #endregion

    }


    /// <summary>
    /// Read-only after construction. The parameterless constructor leaves Index at 0 and Value
    /// null.
    /// </summary>
    public class SynthCalFileChangedEventArgs
    {
        #region Public Members

        private int m_Index;
        private SynthCalFile.CalRow m_Value;

        public int Index
        {
            get { return m_Index; }
        }

        public SynthCalFile.CalRow Value
        {
            get { return m_Value; }
        }

        #endregion

        #region Constructor

        public SynthCalFileChangedEventArgs()
        {
        }

        public SynthCalFileChangedEventArgs(int indexIn, SynthCalFile.CalRow valueIn)
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }

        #endregion
    }
}
