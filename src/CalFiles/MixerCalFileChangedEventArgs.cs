using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Plain carrier class that does not derive from EventArgs, so it cannot be used directly with
    /// EventHandler&lt;T&gt; on .NET Framework 4.0.
    /// </summary>
    public class MixerCalFileChangedEventArgs
    {
        #region Private Fields
        private int m_Index;
        /// <summary>
        /// Holds whatever row was passed in, and null is accepted; listeners see the caller's
        /// object as given.
        /// </summary>
        private MixerCalFile.MixerRow m_Value;
        #endregion

        #region Public Properties
        /// <summary>
        /// Array index of changed item.
        /// </summary>
        public int Index
        {
            get { return m_Index; }
            // Settable so a parameterless instance can be filled in afterwards; no range check is
            // made against the table.
            set { m_Index = value; }
        }

        /// <summary>
        /// Value of the changed item.
        /// </summary>
        public MixerCalFile.MixerRow Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Parameterless constructor for external instantiation.
        /// </summary>
        public MixerCalFileChangedEventArgs() { }

        /// <summary>
        /// Creates a MixerCalFileChangedEventArgs object with index and value pair.
        /// </summary>
        /// <param name="indexIn">The index of the changed data.</param>
        /// <param name="valueIn">The value of the changed data.</param>
        public MixerCalFileChangedEventArgs(int indexIn, MixerCalFile.MixerRow valueIn)
        {
            m_Index = indexIn;
            m_Value = valueIn;
        }
        #endregion
    }
}
