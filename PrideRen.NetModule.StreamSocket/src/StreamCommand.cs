/*
 * Abstract base for commands carrying a sequence number and a sent flag, with the flag kept out of
 * serialization.
 */
namespace PrideRen.NetModule.StreamSocket
{
	using System;

	public abstract class StreamCommand
	{
		public virtual bool needVerbose
		{
			get
			{
				return true;
			}
		}

		[NonSerialized]
		public volatile bool isSended;

		public volatile int seq = -1;
	}
}
