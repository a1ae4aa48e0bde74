using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Xml.Serialization;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    #region Entities
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    public class AlignDataEntities : ObjectContext
    {
        #region Constructors
    
        /// <summary>
        /// Initializes a new AlignDataEntities object using the connection string found in the 'AlignDataEntities' section of the application configuration file.
        /// </summary>
        public AlignDataEntities() : base("name=AlignDataEntities", "AlignDataEntities")
        {
            // With lazy loading on, navigation properties load related rows on first access, which
            // needs the context still open.
            this.ContextOptions.LazyLoadingEnabled = true;
        }
    
        /// <summary>
        /// Initialize a new AlignDataEntities object.
        /// </summary>
        public AlignDataEntities(string connectionString) : base(connectionString, "AlignDataEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
    
        /// <summary>
        /// Initialize a new AlignDataEntities object.
        /// </summary>
        public AlignDataEntities(EntityConnection connection) : base(connection, "AlignDataEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
        #endregion
    
        #region ObjectSet Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<RFFlatness> RFFlatnesses
        {
            get
            {
                // Each ObjectSet is created on first access and then reused for the life of this
                // context.
                if ((_RFFlatnesses == null))
                {
                    _RFFlatnesses = base.CreateObjectSet<RFFlatness>("RFFlatnesses");
                }
                return _RFFlatnesses;
            }
        }
        private ObjectSet<RFFlatness> _RFFlatnesses;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<RFFlatnessValue> RFFlatnessValues
        {
            get
            {
                if ((_RFFlatnessValues == null))
                {
                    _RFFlatnessValues = base.CreateObjectSet<RFFlatnessValue>("RFFlatnessValues");
                }
                return _RFFlatnessValues;
            }
        }
        private ObjectSet<RFFlatnessValue> _RFFlatnessValues;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<SupportedProbe> SupportedProbes
        {
            get
            {
                if ((_SupportedProbes == null))
                {
                    _SupportedProbes = base.CreateObjectSet<SupportedProbe>("SupportedProbes");
                }
                return _SupportedProbes;
            }
        }
        private ObjectSet<SupportedProbe> _SupportedProbes;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<ProbeCorrectionFilterCoeffsValue> ProbeCorrectionFilterCoeffsValues
        {
            get
            {
                if ((_ProbeCorrectionFilterCoeffsValues == null))
                {
                    _ProbeCorrectionFilterCoeffsValues = base.CreateObjectSet<ProbeCorrectionFilterCoeffsValue>("ProbeCorrectionFilterCoeffsValues");
                }
                return _ProbeCorrectionFilterCoeffsValues;
            }
        }
        private ObjectSet<ProbeCorrectionFilterCoeffsValue> _ProbeCorrectionFilterCoeffsValues;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<ProbeRow> ProbeRows
        {
            get
            {
                if ((_ProbeRows == null))
                {
                    _ProbeRows = base.CreateObjectSet<ProbeRow>("ProbeRows");
                }
                return _ProbeRows;
            }
        }
        private ObjectSet<ProbeRow> _ProbeRows;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TailData> TailDatas
        {
            get
            {
                if ((_TailDatas == null))
                {
                    _TailDatas = base.CreateObjectSet<TailData>("TailDatas");
                }
                return _TailDatas;
            }
        }
        private ObjectSet<TailData> _TailDatas;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TailDataValue> TailDataValues
        {
            get
            {
                if ((_TailDataValues == null))
                {
                    _TailDataValues = base.CreateObjectSet<TailDataValue>("TailDataValues");
                }
                return _TailDataValues;
            }
        }
        private ObjectSet<TailDataValue> _TailDataValues;
        #endregion
        #region AddTo Methods
    
        /// <summary>
        /// Deprecated Method for adding a new object to the RFFlatnesses EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToRFFlatnesses(RFFlatness rFFlatness)
        {
            // The entity is only attached as Added; nothing is written until SaveChanges is called
            // on the context.
            base.AddObject("RFFlatnesses", rFFlatness);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the RFFlatnessValues EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToRFFlatnessValues(RFFlatnessValue rFFlatnessValue)
        {
            base.AddObject("RFFlatnessValues", rFFlatnessValue);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the SupportedProbes EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToSupportedProbes(SupportedProbe supportedProbe)
        {
            base.AddObject("SupportedProbes", supportedProbe);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the ProbeCorrectionFilterCoeffsValues EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToProbeCorrectionFilterCoeffsValues(ProbeCorrectionFilterCoeffsValue probeCorrectionFilterCoeffsValue)
        {
            base.AddObject("ProbeCorrectionFilterCoeffsValues", probeCorrectionFilterCoeffsValue);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the ProbeRows EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToProbeRows(ProbeRow probeRow)
        {
            base.AddObject("ProbeRows", probeRow);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the TailDatas EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTailDatas(TailData tailData)
        {
            base.AddObject("TailDatas", tailData);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the TailDataValues EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTailDataValues(TailDataValue tailDataValue)
        {
            base.AddObject("TailDataValues", tailDataValue);
        }
        #endregion
    }
    #endregion
}
