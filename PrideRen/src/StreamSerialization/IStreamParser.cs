/*
 * Reads from a stream set by SetStream into a shared Buffer; ParseListElement's ref context
 * carries caller state between calls.
 */
using System;
using System.IO;
using PrideRen.EventModel;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.StreamSerialization
{
	public interface IStreamParser
	{
		void SetStream(Stream stream);
		Buffer GetBuffer();
		void SetBuffer(Buffer buffer);

		void Clear();
		ParseValueResult GetLastValueResult();

		ParseValueResult ParseValue();
		ParseElementResult ParseObjectElement();
		ParseElementResult ParseListElement(ref int context);
	}
}
