/*
 * Writes structure into a shared Buffer: object and list begin and end markers and values, then
 * Write.
 */
using System;

namespace PrideRen.StreamSerialization
{
	public interface IStreamComposer
	{
		Buffer GetBuffer();
		void SetBuffer(Buffer buffer);

		void AddObjectBegin(object serializableObject);
		void AddListBegin(object serializableObject);
		void AddValue();
		void AddObjectEnd();
		void AddListEnd();

		void Write();
	}
}
