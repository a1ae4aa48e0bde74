/*
 * Uncached indexed view over a BasicCalFile. The indexer and GetValue read the file on every call,
 * and since no event is subscribed, DisconnectCalFile has nothing to undo.
 */
using System.Diagnostics;
namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class CalFileBasicArray : CalFileBaseArray
    {
        public CalFileBasicArray(BasicCalFile calFileIn) : base(calFileIn) { _calFile = calFileIn; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]   
        public virtual double this[int index] { get { return GetValue(index); } }

        public virtual double GetValue(int index) { return ((BasicCalFile)_calFile).GetValue(index); }

        public override void DisconnectCalFile() {}
    
    
    }

}
