/*
 * Turns a received byte region into a TreeNode and hands it to a callback. The constructor binds
 * an Amf3Parser to the stream inherited from StreamSocketBuffer. Deserialize runs
 * BeforeDeserialize, clears the parser state, rewinds that stream to startPosition and passes the
 * decoded tree to onStreamDeserialize.
 */
using System;
using PrideRen.NetModule.StreamSocket;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.NetModule.StreamLuasrv
{
    /// <summary>
    /// Буфер TCP Socket для Receive()
    /// </summary>
	public class Amf3ReceiveStreamLuasrvBuffer : StreamSocketBuffer
    {
        Amf3Parser parser;

        Action<TreeNode> onStreamDeserialize;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="onStreamDeserialize">Функция для десериализации</param>
		public Amf3ReceiveStreamLuasrvBuffer(Action<TreeNode> onStreamDeserialize, int size, IProcessor processor) : base(size, processor)
        {
            this.onStreamDeserialize = onStreamDeserialize;
            parser = new Amf3Parser(stream);
        }

        /// <summary>
        /// Десериализация из массива с позиции startPosition
        /// </summary>
        public override void Deserialize()
        {
            if (stream == null)
                return;

            // A hex dump is written when IsDebug is set or when any step below throws. That
            // includes the callback itself, since it runs inside the try, so its exceptions are
            // logged here and not passed on.
            var needLog = IsDebug;

            try {

                BeforeDeserialize();

                parser.Clear();
                stream.Position = startPosition;

                // With a null callback nothing is decoded at all, yet BeforeDeserialize has still
                // run.
                if (onStreamDeserialize != null)
                    onStreamDeserialize(Serialization.Deserialize<TreeNode>(parser));

            } catch (Exception e) {

                Logs.Add(e);
                needLog = true;

            } finally {

                if (needLog) {
                    // The dump covers Size bytes from offset 0 of the underlying buffer, not from
                    // startPosition.
                    var count = Size;
                    Logs.HexDump(String.Format("Amf3ReceiveStreamLuasrvBuffer.Deserialize: size={0}", count),
                                      LoggerLevel.DEBUG, 
                                      stream.GetBuffer(), 
                                      0,
                                      count,
                                      Logs.FormatHexDump.Simple);
                }
            }
        }
    }
}
