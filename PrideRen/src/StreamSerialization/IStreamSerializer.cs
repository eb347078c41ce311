/*
 * Converts one target type: Deserialize and Update read through a parser, Serialize writes through
 * a composer, and the callbacks return per-step state.
 */
using System;

namespace PrideRen.StreamSerialization
{
	public interface IStreamSerializer
	{
		Type GetTargetType();

		object Deserialize(IStreamParser streamParser);
		void Update(IStreamParser streamParser, ref object serializable);
		void DesrializationCallback(IStreamParser streamParser, ref object context);

		void Serialize(IStreamComposer streamComposer, object serializable);
		SerializationState SerializationCallback(IStreamComposer streamComposer, ref object serializable);
	}
}
