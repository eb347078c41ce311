/*
 * Writes a StreamCommand into the inherited stream as AMF3 through an Amf3Composer bound to that
 * stream at construction. Serialize starts at startPosition and records the end position right
 * after serialization, before calling composer.Write. It then may hex-dump the written range and
 * passes that end position to AfterSerialize.
 */
using System;
using PrideRen.NetModule.StreamSocket;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Amf3Serialization;

namespace PrideRen.NetModule.StreamLuasrv
{
    /// <summary>
    /// Буфер TCP Socket для Send()
    /// </summary>
	public class Amf3SendStreamLuasrvBuffer : StreamSocketBuffer
    {
        Amf3Composer composer;

        /// <summary>
        /// Ctor
        /// </summary>
		public Amf3SendStreamLuasrvBuffer(int size, IProcessor processor) : base(size, processor)
        {
            composer = new Amf3Composer(stream);
        }

        /// <summary>
        /// Сериализация в массив
        /// </summary>
        public override void Serialize(StreamCommand serializableObject)
        {
            if (stream == null || serializableObject == null)
                return;

            try {
                stream.Position = startPosition;
                Serialization.Serialize(composer, serializableObject);
                // size is an absolute stream position, not a length. For startPosition 4 and an
                // end at 100, the dump covers 96 bytes from offset 4, while AfterSerialize
                // receives 100.
                var size = (int) stream.Position;

                composer.Write();

                // Commands whose needVerbose is false, such as PingStreamCommand, are dumped only
                // when IsDebug is on. Verbose ones log at LUASRV_SEND instead of DEBUG.
                if (IsDebug || serializableObject.needVerbose) {
                    var count = size - startPosition;
                    Logs.HexDump(String.Format("Amf3SendStreamLuasrvBuffer.Serialize: '{0}', size = {1}", 
                                                    serializableObject.GetType(), 
                                                    count),
                                      serializableObject.needVerbose ? LoggerLevel.LUASRV_SEND : LoggerLevel.DEBUG,
                                      stream.GetBuffer(), 
                                      startPosition, 
                                      count,
                                      Logs.FormatHexDump.Full);
                }
                AfterSerialize(size);

            } catch (Exception e) {

                // On failure AfterSerialize is skipped and the buffer is cleared.
                Logs.Add(e);
                Clear();
            }
        }
    }
}
