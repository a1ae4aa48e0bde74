/*
 * Presents one cal-file entry as an int. Reads cast the stored double, which truncates toward zero
 * (2.9 gives 2), and writes store the int back through Value.
 */
using Agilent.SAPhysics.AlignData.CalFiles;

namespace Agilent.SAPhysics.AlignData.CalFileItem
{
	public class CalFileIntItem : CalFileItem
	{
		public CalFileIntItem(BasicCalFile calFileIn, int indexIn, bool cacheEnableIn)
			: base(calFileIn, indexIn, cacheEnableIn)
		{
		}
		public int IntValue
		{
			get
			{
				return (int)Value;
			}
			set
			{
				Value = value;
			}
		}
		public static implicit operator int(CalFileIntItem c)
		{
			return (int)c.Value;
		}
	}
}
