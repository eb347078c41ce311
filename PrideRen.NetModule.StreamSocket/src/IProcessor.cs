/*
 * Declares hooks that rewrite a byte range of a stream after serializing or before deserializing,
 * plus a reset.
 */
namespace PrideRen.NetModule.StreamSocket
{
	using System.IO;
	
	public interface IProcessor 
	{
		int AfterSerialize (MemoryStream stream, int offset, int size);

		int BeforeDeserialize (MemoryStream stream, int offset, int size);

		void Clear();
	}
}
