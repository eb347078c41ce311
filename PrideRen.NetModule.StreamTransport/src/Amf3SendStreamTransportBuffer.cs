/*
 * Send-side buffer that writes a StreamCommand into the inherited stream at startPosition. It goes
 * through an Amf3Composer bound to that stream, then reports the end position to AfterSerialize.
 * Failures are logged and the buffer is cleared instead.
 */
using System;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamTransport
{
    /// <summary>
    /// Send buffer. Contains write logic: write stream bytes from object to stream.
    /// </summary>
    public class Amf3SendStreamTransportBuffer : StreamSocketBuffer
    {
        private Amf3Composer composer;

        public Amf3SendStreamTransportBuffer(int size, IProcessor processor) : base(size, processor) {

            composer = new Amf3Composer(stream);
        }

        /// <summary>
        /// A null stream or a null command writes nothing, and AfterSerialize is not called.
        /// </summary>
        public override void Serialize(StreamCommand serializableObject)
        {
            if (stream == null || serializableObject == null)
            {
                return;
            }

            try
            {
                stream.Position = startPosition;

                Serialization.Serialize(composer, serializableObject);

                // Captured before composer.Write, so the dump size and AfterSerialize both use the
                // position that Serialization.Serialize left.
                int writePosition = (int)stream.Position;

                composer.Write();

                // needVerbose dumps even without debug, at TRANSPORT_SEND level; PingStreamCommand
                // returns false, so pings are dumped only in debug mode.
                if (IsDebug || serializableObject.needVerbose)
                {
                    var size = writePosition - startPosition;
                    Logs.HexDump(string.Format("Amf3SendStreamTransportBuffer.Serialize: '{0}', size = {1}", serializableObject.GetType(), size), serializableObject.needVerbose ? LoggerLevel.TRANSPORT_SEND : LoggerLevel.DEBUG, stream.GetBuffer(), startPosition, size, Logs.FormatHexDump.ASCII_ONLY_WITHOUT_ADDRESS);
                }

                AfterSerialize(writePosition);
            }
            catch (Exception e)
            {
                Logs.Add(e);
                // On failure AfterSerialize is skipped and Clear runs.
                Clear();
            }
        }
    }
}
