using System;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// VWMultiplierInputAttenuationChangedEventArgs - These are the event arguments
    /// that carry the index and the row of a changed
    /// VWMultiplierInputAttenuationCalFile entry.
    /// </summary>
    public class VWMultiplierInputAttenuationChangedEventArgs
    {
        private int m_Index;
        private VWMultiplierInputAttenuationCalFile.VWMultiplierInputAttenuationRow m_Value;

        public int Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        public VWMultiplierInputAttenuationCalFile.VWMultiplierInputAttenuationRow Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
        

        /// <summary>
        /// Leaves Index at 0 and Value null until they are set.
        /// </summary>
        public VWMultiplierInputAttenuationChangedEventArgs()
        {
        }

		/// <summary>
		/// Carries the index and the row as given; the row object is shared with the sender.
		/// </summary>
		public VWMultiplierInputAttenuationChangedEventArgs(int indexIn, VWMultiplierInputAttenuationCalFile.VWMultiplierInputAttenuationRow valueIn)
        {
            m_Index = indexIn;
			m_Value = valueIn;
        }

        
    }
}
