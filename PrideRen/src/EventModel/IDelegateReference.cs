/*
 * Yields the held delegate, or null once DelegateReference's weak target is gone.
 */
using System;

namespace PrideRen.EventModel
{
	public interface IDelegateReference
	{
		Delegate Target { get; }
	}
}
