
namespace PrideRen.LoggingModule.BelbeFen
{
	/// <summary>
	/// Параметры события выполнения процесса чтоения лога.
	/// </summary>
	public delegate void ReadTask(ResultRead result);
}
