/*
 * Declares an empty class whose only constructor does nothing.
 */
namespace Agilent.SAPhysics.AlignData
{
    public class AlignDataLimitChecking
    {
        public AlignDataLimitChecking()
        {

        }
    }
}
