/*
 * Pairs an RFFlatness master row with the RFFlatnessValue row that changed, so event handlers
 * receive both together.
 */
using System.Data.SqlClient;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public class FlatnessCalFileChangedEventArgs
    {
        public RFFlatness MasterRow;
        public RFFlatnessValue ChangedRow;

        public FlatnessCalFileChangedEventArgs(RFFlatness master, RFFlatnessValue changed)
        {
            this.MasterRow = master;
            this.ChangedRow = changed;
        }
    }
}
