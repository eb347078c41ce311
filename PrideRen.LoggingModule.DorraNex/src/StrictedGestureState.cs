namespace PrideRen.LoggingModule.DorraNex
{
	/// <summary>
	/// Стадия контролируемого движения
	/// </summary>
	public enum StrictedGestureState
	{
		/// <summary>
		/// Ничего не происходит
		/// </summary>
		NoTracing,
		/// <summary>
		/// Идет уже слежение свайпом, но из-за ошибки в движении, значение будет падением
		/// </summary>
		TracingFailed,
		/// <summary>
		/// Идет слежение свайпом, и движение успешно
		/// </summary>
		Tracing,
	}
}
