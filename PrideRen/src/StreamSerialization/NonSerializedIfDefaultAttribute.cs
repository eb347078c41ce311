/*
 * Attribute carrying one settable flag, AlsoIfEmpty, which starts false.
 */
using System;

namespace PrideRen.StreamSerialization
{
	public class NonSerializedIfDefaultAttribute : Attribute {
		public bool AlsoIfEmpty;

		public NonSerializedIfDefaultAttribute() {
			AlsoIfEmpty = false;
		}
	}
}
