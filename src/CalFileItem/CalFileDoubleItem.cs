/*
 * Exposes one cal-file entry as a double. The implicit conversion returns the base item's Value,
 * so reads follow its caching rules.
 */
using Agilent.SAPhysics.AlignData.CalFiles;

namespace Agilent.SAPhysics.AlignData.CalFileItem
{
    public class CalFileDoubleItem : CalFileItem
    {
        public CalFileDoubleItem(BasicCalFile calFileIn, int indexIn, bool cacheEnableIn) : base(calFileIn, indexIn, cacheEnableIn)
        {
        }
        public static implicit operator double(CalFileDoubleItem c)
        {
            return c.Value;
        }
    }
}
