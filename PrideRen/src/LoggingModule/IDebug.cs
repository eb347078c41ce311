/*
 * Produces debug lines for an object; depth defaults to zero.
 */
using System.Collections.Generic;

namespace PrideRen.LoggingModule
{
	public interface IDebug
	{
		List<DebugLine> ToDebug(int depth = 0);
	}
}
