/*
 * Threading debug switch; None is zero and ShowSlowTargets is set to one.
 */
namespace PrideRen.Threading
{
	public enum DebugLevel
	{
		None,
		ShowSlowTargets = 1
	}
}
