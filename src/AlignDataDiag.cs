/*
 * Writes a DataTable's name and then each cell value of every non-deleted row, one value per line,
 * to System.Diagnostics.Trace for debugging.
 */
using System.Diagnostics;
using System.Data;

namespace Agilent.SAPhysics.AlignData
{
    public class AlignDataDiag
    {
        /// <summary>
        /// Dump the current Dataset to the trace
        /// </summary>
        /// <param name="currentTable"></param>
        public static void TraceOut(DataTable currentTable)
        {
            Trace.WriteLine(currentTable.TableName + ": ");

            foreach (DataRow rowCurrent in currentTable.Rows)
            {
                // Deleted rows are skipped because reading their current values throws.
                if (rowCurrent.RowState != DataRowState.Deleted)
                {
                    foreach (DataColumn columnCurrent in currentTable.Columns)
                    {
                        Trace.WriteLine(rowCurrent[columnCurrent]);
                    }
                }
            }
        }
    }
}
