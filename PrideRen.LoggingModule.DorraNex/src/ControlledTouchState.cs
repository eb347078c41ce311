namespace PrideRen.LoggingModule.DorraNex
{
	/// <summary>
	/// Стадия контролируемого касание
	/// </summary>
	public enum ControlledTouchState
	{
		/// <summary>
		/// Падения при завершении касания
		/// </summary>
		FailedEnded,
		/// <summary>
		/// Успешного свайпа при завершении касания
		/// </summary>
		HappenedEnded,
		/// <summary>
		/// Ничего не сделано с момента сброса отслеживания
		/// </summary>
		DontTouched,
		/// <summary>
		/// Обработка касания
		/// </summary>
		Touched,
		/// <summary>
		/// Касания было столько, сколько не нужно!
		/// </summary>
		Failed,
		/// <summary>
		/// Касания было столько, сколько нужно!
		/// </summary>
		Happened,
	}
}
