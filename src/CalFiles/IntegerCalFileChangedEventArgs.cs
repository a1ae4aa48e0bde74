/*
 * Holds an integer index and an integer value as a plain pair, filled either by the two-argument
 * constructor or through the settable properties.
 */
using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class IntegerCalFileChangedEventArgs
    {
        private Int32 m_Index;
        private Int32 m_Value;

        #region Constructors

        /// <summary>
        /// Leaves Index and Value at zero until the properties are set.
        /// </summary>
        public IntegerCalFileChangedEventArgs()
        {
        }

        /// <summary>
        /// Stores both arguments as given, with no range check on either.
        /// </summary>
        public IntegerCalFileChangedEventArgs(
            Int32 indexIn,
            Int32 valueIn)
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }

        #endregion constructor

        #region Public Properties

        public Int32 Index
        {
            get
            {
                return m_Index;
            }
            set
            {
                m_Index = value;
            }
        }

        public Int32 Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                m_Value = value;
            }
        }
        #endregion Public Properties
    }
}
