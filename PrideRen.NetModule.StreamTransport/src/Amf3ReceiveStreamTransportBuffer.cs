/*
 * Receive-side buffer that looks at each incoming message and hands a slice of its bytes to the
 * onStreamDeserialize callback. Deserialize picks one of three outcomes from the bytes at
 * startPosition. The first is a length-prefixed form sized by getSize. The second is a run of
 * letters found after streamPattern by Search. The third is a callback call with no bytes at all.
 * The Amf3Parser wraps the inherited stream once in the constructor and is cleared at the start of
 * every Deserialize call. In debug mode or after any exception, the buffer is hex-dumped from its
 * first byte.
 */
using System;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamTransport
{
    /// <summary>
    /// Receive buffer. Contains read logic: read bytes from stream then parse stream object and handle response.
    /// </summary>
    public class Amf3ReceiveStreamTransportBuffer : StreamSocketBuffer
    {
        /// <summary>
        /// Looked for only within the first findInFirstBytes bytes of a message; the array is
        /// static, so all instances share it.
        /// </summary>
        private static byte[] streamPattern = new byte[] { 115, 116, 114, 101, 97, 109 }; // 'stream'
        private static int findInFirstBytes = 15;

        /// <summary>
        /// Handed to the callback on the search paths; the length-prefixed path passes null
        /// instead.
        /// </summary>
        private Amf3Parser parser;
        private Action<Amf3Parser, byte[], int, int> onStreamDeserialize;

        /// <summary>
        /// The callback may be null; Deserialize checks it before every call.
        /// </summary>
        public Amf3ReceiveStreamTransportBuffer(Action<Amf3Parser, byte[], int, int> onStreamDeserialize, int size, PrideRen.NetModule.StreamSocket.IProcessor processor) : base(size, processor) {
            this.onStreamDeserialize = onStreamDeserialize;
            parser = new Amf3Parser(stream);
        }

        public override void Deserialize()
        {
            // With no stream there is nothing to read, and the method returns before any logging.
            if (stream == null)
            {
                return;
            }
            // Debug mode forces the hex dump in finally even when parsing succeeds.
            bool isNeedLogBuffer = IsDebug;

            try
            {
                BeforeDeserialize();

                byte[] buffer = stream.GetBuffer();

                // Length of the current message, from startPosition up to the inherited Size.
                int count = Size - startPosition;
                parser.Clear();
                stream.Position = startPosition;

                // Length-prefixed form: the size starts at the byte after the marker, and the
                // callback gets the bytes that follow the size, with a null parser.
                if (buffer[startPosition] == 0x06)
                {
                    int offset = startPosition + 1;
                    // getSize moves offset past the size bytes; for bytes 0x85 0x03, offset
                    // advances by 2 and count becomes 321.
                    count = getSize(buffer, ref offset);
                    if (onStreamDeserialize != null)
                    {
                        onStreamDeserialize(null, buffer, offset, count);
                    }
                }
                else
                {
					// Caps the search window: a 10-byte message is searched whole, a 40-byte one
					// only in its first 15 bytes.
					int countFirstBytes = findInFirstBytes > count ? count : findInFirstBytes;
					int index = Search(buffer, startPosition, countFirstBytes, streamPattern);
                    if (index > -1)
                    {
                        // Skips the pattern so index points at the first byte after it.
                        index += streamPattern.Length;
                        int end = index;
                        // Collects the run of ASCII letters after the pattern and stops at the
                        // first other byte or at the message end; for "Abc1" following the
                        // pattern, the run length is 3.
                        for (; end < startPosition + count; end++)
                        {
                            byte b = buffer[end];

                            if ((b < 65 || b > 90) && (b < 97 || b > 122))
                            {
                                break;
                            }
                        }

                        if (onStreamDeserialize != null)
                        {
                            // The callback gets the absolute start of the run and its length,
                            // which is 0 when no letter follows the pattern.
                            onStreamDeserialize(parser, buffer, index, end - index);
                        }
                    }
                    else if (onStreamDeserialize != null)
                    {
                        // No pattern in the window: the callback still runs, with the parser and
                        // no bytes.
                        onStreamDeserialize(parser, null, 0, 0);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, including ones thrown by the callback, are logged and not rethrown.
                Logs.Add(e);

                isNeedLogBuffer = true;
            }
            finally
            {
                if (isNeedLogBuffer)
                {
                    var size = Size;
                    // Dumps from offset 0, not from startPosition.
                    Logs.HexDump(string.Format("Amf3ReceiveStreamTransportBuffer.Deserialize: size={0}", size), LoggerLevel.DEBUG, stream.GetBuffer(), 0, size, Logs.FormatHexDump.Full);
                }
            }
        }

		/// <summary>
		/// Returns the absolute index of the first match lying wholly inside [offset, offset +
		/// count), or -1. With count 15 and a 6-byte pattern, start positions offset to offset + 9
		/// are tried. If count is below the pattern length, no position is tried.
		/// </summary>
		private int Search(byte[] buffer, int offset, int count, byte[] pattern) {
			int pattenLength = pattern.Length;
			int end = offset + count - pattenLength;
			for (int begin = offset; begin <= end; begin ++) {
				int index = 0;
				for (; index < pattenLength; index ++) {
					if (pattern[index] != buffer[begin + index]) {
						break;
					}
				}
				if (index == pattenLength) {
					return begin;
				}
			}
			return -1;
		}

		/// <summary>
		/// Reads a variable-length integer. Each of the first three bytes adds its low 7 bits and
		/// continues only while its high bit is set, and a fourth byte adds all 8 bits. The total
		/// is shifted right by one, and offset is left after the last byte read. Example: 0x85
		/// gives 5, then 0x03 gives 5 &lt;&lt; 7 | 3 = 643, and 643 &gt;&gt; 1 returns 321.
		/// </summary>
		public static int getSize(byte[] buffer, ref int offset){
            int val = 0;
            int i = 0;
            int b = 0;
            try {
				// A byte value is never negative, so the loop ends through a break or an
				// exception.
				while ((b = buffer [offset]) >= 0) {
                    offset++;
                    if (i == 3) {
                        val <<= 8;
                        val |= b;
                        break;
                    } else {
                        val <<= 7;
                        val |= (b & 127);
                        i++;
                        if ((b & 128) == 0) {
                            break;
                        }
                    }
                }
			} catch (Exception e) {
                Logs.Add(e.Message);
                return -1;
            }
            return val >> 1;
		}
	}
}
