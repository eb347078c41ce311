/*
 * Same attribute as its base, but with AlsoIfEmpty set true.
 */
namespace PrideRen.StreamSerialization
{
	public class NonSerializedIfDefaultOrEmptyAttribute : NonSerializedIfDefaultAttribute
	{
		public NonSerializedIfDefaultOrEmptyAttribute() {
			AlsoIfEmpty = true;
		}
	}
}
