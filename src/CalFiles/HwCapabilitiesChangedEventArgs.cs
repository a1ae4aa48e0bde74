namespace Agilent.SAPhysics.AlignData.CalFiles
{
    /// <summary>
    /// Class for event args when updating hardware capabilities
    /// </summary>
    public class HwCapabilitiesChangedEventArgs
    {
        /// <summary>
        /// Get/Set the hardware capabilities row
        /// </summary>
        private HwCapabilitiesCalFile.HwCapabilitiesRow m_Row = null;
        public HwCapabilitiesCalFile.HwCapabilitiesRow Row
        {
            get { return m_Row; }
            // Settable after construction, so a handler may see a row assigned later.
            set { m_Row = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HwCapabilitiesChangedEventArgs()
        {

        }
        /// <summary>
        /// Stores the given row as is, without copying; a null argument leaves Row null, the same
        /// as the parameterless constructor.
        /// </summary>
        public HwCapabilitiesChangedEventArgs(HwCapabilitiesCalFile.HwCapabilitiesRow RowIn)
        {
            m_Row = RowIn;
        }
    }
}
