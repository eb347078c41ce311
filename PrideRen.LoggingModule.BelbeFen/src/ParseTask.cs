/*
 * Declares a delegate type that takes a ResultParse and returns nothing.
 */
namespace PrideRen.LoggingModule.BelbeFen
{
	public delegate void ParseTask(ResultParse result);
}
