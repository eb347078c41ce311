/*
 * Four display states: Standard, Opening, Closing and Explain.
 */
namespace PrideRen
{
	public enum ViewMode
	{
		Standard,
		Opening,
		Closing,
		Explain
	}
}
