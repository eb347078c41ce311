namespace PrideRen.LoggingModule.DorraNex
{
	/// <summary>
	/// Направления движения
	/// </summary>
	public enum MovementDirection
	{
		/// <summary>
		/// Движение влево
		/// </summary>
		Left,
		/// <summary>
		/// Движение вправо
		/// </summary>
		Right,
		/// <summary>
		/// Движение вверх
		/// </summary>
		Up,
		/// <summary>
		/// Движение вниз
		/// </summary>
		Down,
	}
}
