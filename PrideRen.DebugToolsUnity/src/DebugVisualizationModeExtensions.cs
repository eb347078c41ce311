/*
 * Tests whether every bit of a flag value is set in an update mode.
 */
namespace PrideRen.DebugToolsUnity
{
	public static class DebugVisualizationModeExtensions
	{
		public static bool ContainsFlag(this LiveLog.UpdateMode updateMode, LiveLog.UpdateMode flag)
		{
			return ((updateMode & flag) == flag);
		}
	}
}
