/*
 * Kinds of value a serialization buffer can hold, with Undefined first.
 */
using System;

namespace PrideRen.StreamSerialization
{
	public enum BufferValueType
	{
		Undefined,
		Integer,
		Real,
		String,
		Boolean,
		Null
	}
}
