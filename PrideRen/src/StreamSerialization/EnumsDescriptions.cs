/*
 * Result codes for the parser's value and element steps, and serializer callback states that tell
 * it to exit a container, go on, or stop on error.
 */
namespace PrideRen.StreamSerialization
{
	public enum ParseValueResult
	{
		Undefined,
		Next,
		ListStart,
		ObjectStart,
		NextValue,
		ListEnd,
		ObjectEnd,
		DataEnd,
		Error
	}

	public enum ParseElementResult
	{
		Error,
		ContainerEndAndBufferWithoutValue,
		ContainerEndAndBufferWithValue,
		NextElementExistsAndBufferWithValue
	}

	public enum SerializationState
	{
		ExitFromContainer,
		GoToNextElement,
		Error
	}
}
