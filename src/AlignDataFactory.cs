namespace Agilent.SAPhysics.AlignData
{
    /// <summary>
    /// Holds the settings shared by every cal file. The caller sets ConnectionString, the
    /// SQL Server connection string the Entity Framework cal files connect with.
    /// </summary>
    public class AlignDataFactory
    {
        static readonly AlignDataFactory m_Instance = new AlignDataFactory();

        public static AlignDataFactory Instance
        {
            get
            {
                return m_Instance;
            }
        }

        public string ConnectionString { get; set; }
    }
}
