/*
 * Holds one packet in a MemoryStream: a 4-byte big-endian length header, followed by the body from
 * startPosition. Subclasses write the body in Serialize and call AfterSerialize, which lets an
 * optional processor transform it and then writes the header. On the receiving side,
 * BeforeDeserialize lets the processor transform the body before parsing. Size counts every byte
 * of the packet, header included.
 */
namespace PrideRen.NetModule.StreamSocket
{
    using System.IO;

	public abstract class StreamSocketBuffer
	{
		public const int PACKET_START_OFFSET = 4;

		public int Size
		{
			get
			{
				return this.size;
			}
		}

		/// <summary>
		/// The whole backing array, which can be longer than Size; only the first Size bytes belong
		/// to the packet.
		/// </summary>
		public byte[] GetBuffer
		{
			get
			{
				return this.stream.GetBuffer();
			}
		}

		public bool IsDebug { get; set; }

		protected StreamSocketBuffer(int bufferSize, IProcessor processor)
		{
			this.processor = processor;
			this.stream = new MemoryStream(bufferSize);
			this.startPosition = PACKET_START_OFFSET;
		}

		/// <summary>
		/// Reads the header big-endian: bytes 00 00 01 2C give 300, the body length without the
		/// header.
		/// </summary>
		public int GetPacketSize()
		{
			byte[] buffer = this.stream.GetBuffer();
            return buffer[0] << 24 | buffer[1] << 16 | buffer[2] << 8 | buffer[3];
		}

		public int AddToBuffer(byte[] data, int offset, int count)
		{
			this.stream.Write(data, offset, count);
			this.size += count;
			return count;
		}

		/// <summary>
		/// Zeroes the header and rewinds without shrinking the stream, so the next write overwrites
		/// the old packet from byte 0.
		/// </summary>
		public void Clear()
		{
			if (this.processor != null)
			{
				this.processor.Clear();
			}
			this.size = 0;
			byte[] buffer = this.stream.GetBuffer();
			unchecked
			{
				buffer[3] = (buffer[2] = (buffer[1] = (buffer[0] = 0)));
			}
			this.stream.Position = 0L;
		}

		public virtual void Serialize(StreamCommand serializableObject)
		{
		}

		public virtual void Deserialize()
		{
		}

		/// <summary>
		/// length is the end of the written data, and a processor may return a new one. The header
		/// stores it minus 4, so 20 bytes in all give 00 00 00 10.
		/// </summary>
		protected void AfterSerialize(int length)
		{
			if (this.processor != null)
			{
				length = this.processor.AfterSerialize(this.stream, this.startPosition, length - this.startPosition);
			}
			this.size = length;
			byte[] buffer = this.stream.GetBuffer();
			length -= PACKET_START_OFFSET;
			buffer[3] = (byte)length;
			buffer[2] = (byte)(length >> 8);
			buffer[1] = (byte)(length >> 16);
			buffer[0] = (byte)(length >> 24);
			if (this.IsDebug)
			{
				Logs.HexDump(string.Format("StreamSocketBuffer.AfterSerialize: in buffer, size = {0}", this.size), LoggerLevel.DEBUG, this.stream.GetBuffer(), 0, this.size, Logs.FormatHexDump.LowecaseNoSpacingBetweenBytes);
			}
		}

		protected void BeforeDeserialize()
		{
			if (this.IsDebug)
			{
				Logs.HexDump(string.Format("StreamSocketBuffer.BeforeDeserialize: in buffer, size = {0}", this.size), LoggerLevel.DEBUG, this.stream.GetBuffer(), 0, this.size, Logs.FormatHexDump.LowecaseNoSpacingBetweenBytes);
			}
			if (this.processor != null)
			{
				this.stream.Position = this.startPosition;
				// The processor returns the new packet size, which replaces Size.
				this.size = this.processor.BeforeDeserialize(this.stream, this.startPosition, this.size - this.startPosition);
			}
		}

		private IProcessor processor;

		protected MemoryStream stream;

		private int size;

		protected int startPosition;
	}
}
