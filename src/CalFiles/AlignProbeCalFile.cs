/*
 * Defines two plain data holders. The first is an event-argument class that pairs a probe row
 * object with its correction-filter coefficient value. The second is a probe parameter record
 * whose ToString writes every field on one line. Callers set the public fields directly, and
 * neither class checks or transforms its values.
 */
using System.Data.Linq;  
using System.Data.SqlClient;
using System.Linq;  
  
namespace Agilent.SAPhysics.AlignData.CalFiles  
{  
    #region Delegates and Events

        
    public class ProbeRowChangedEventArgs  
    {
        public object ProbeRow;
        public ProbeCorrectionFilterCoeffsValue CoefficientRow;
        
        public ProbeRowChangedEventArgs(object probe, ProbeCorrectionFilterCoeffsValue coefficient)
        {
            ProbeRow = probe;
            CoefficientRow = coefficient;
        }
    }  
  
    #endregion //Delegates and Events

    #region Support Classes



    public class ProbeParameters
    {
        public int ProbeId;
        /// <summary>
        /// Impedance and Gain start at -1 rather than 0, so an instance whose values were never
        /// assigned prints -1 for both in ToString.
        /// </summary>
        public double Impedance = -1;
        public double Gain = -1;

        public int InputPort;
        public string ProbeModel;
        public string ProbeSerialNumber;

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("ProbeId: " + ProbeId);
            // A null model or serial number is written as the literal text "null", so the output
            // never has an empty field.
            sb.Append("; ProbeModel: " + ((ProbeModel != null) ? ProbeModel : "null"));
            sb.Append("; ProbeSerialNumber: " + ((ProbeSerialNumber != null) ? ProbeSerialNumber : "null"));
            sb.Append("; InputPort: " + InputPort);
            sb.Append("; Impedance: " + Impedance);
            sb.Append("; Gain: " + Gain);
            return sb.ToString();
        }
    }
    
    #endregion //Support Classes
}; //namespace Agilent.SAPhysics.AlignData.CalFiles  
