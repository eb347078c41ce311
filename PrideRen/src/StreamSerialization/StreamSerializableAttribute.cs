/*
 * Attribute that can name a custom serializer either by Type or by a type-name string, plus a
 * properties flag. Each constructor fills only one of the two serializer fields and leaves the
 * other null.
 */
using System;

namespace PrideRen.StreamSerialization {
	
	public class StreamSerializableAttribute : Attribute {

		public readonly string CustomSerializerTypeName;
		public readonly Type CustomSerializerType;
		public readonly bool SerializeProperties;

		public StreamSerializableAttribute(bool serializeProperties = false, Type customSerializerType = null) {
			SerializeProperties = serializeProperties;
			CustomSerializerType = customSerializerType;
		}

		public StreamSerializableAttribute(string customSerializerTypeName, bool serializeProperties = false) {
			SerializeProperties = serializeProperties;
			CustomSerializerTypeName = customSerializerTypeName;
		}

	}

}
