/*
 * Disposable unit whose Init step reports success as a bool.
 */
using System;

namespace PrideRen
{
	public interface IModule : IDisposable
	{
		bool Init();
	}
}
