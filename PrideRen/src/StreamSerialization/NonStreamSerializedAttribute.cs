/*
 * Attribute with no fields or logic; only its presence can be detected.
 */
using System;

namespace PrideRen.StreamSerialization {
	
	public class NonStreamSerializedAttribute : Attribute {
		public NonStreamSerializedAttribute() {

		}
	}

}
