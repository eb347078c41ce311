using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrideRen.StreamSerialization.Amf3Serialization
{
	/// <summary>
	/// Writes one value as AMF3 into the stream from its current position. The bytes are written
	/// during the Add calls, because callers read stream.Position before Write(); Write adds nothing.
	/// Objects are dynamic anonymous objects, lists are dense arrays (the count is taken from the
	/// object given to AddListBegin, an ICollection), strings are written inline.
	/// </summary>
	public class Amf3Composer : IStreamComposer
	{
		private Stream stream;
		private Buffer buffer;
		/// <summary>
		/// Open containers, innermost on top: true for an object (values are written after their
		/// key), false for a list.
		/// </summary>
		private readonly Stack<bool> levels = new Stack<bool>();

		public Amf3Composer(MemoryStream stream)
		{
			this.stream = stream;
			buffer = new Buffer();
		}

		public Buffer GetBuffer()
		{
			return buffer;
		}

		public void SetBuffer(Buffer buffer)
		{
			this.buffer = buffer;
		}

		public void AddObjectBegin(object serializableObject)
		{
			WriteKey();
			stream.WriteByte(0x0A);
			// Inline object with inline dynamic traits, no sealed members; empty class name.
			stream.WriteByte(0x0B);
			stream.WriteByte(0x01);
			levels.Push(true);
		}

		public void AddListBegin(object serializableObject)
		{
			WriteKey();
			stream.WriteByte(0x09);
			WriteU29((((ICollection)serializableObject).Count << 1) | 1);
			// Empty associative part.
			stream.WriteByte(0x01);
			levels.Push(false);
		}

		public void AddValue()
		{
			WriteKey();
			switch (buffer.ValueType)
			{
				case BufferValueType.Null:
					stream.WriteByte(0x01);
					break;
				case BufferValueType.Boolean:
					stream.WriteByte(buffer.Boolean ? (byte)0x03 : (byte)0x02);
					break;
				case BufferValueType.Integer:
					if (buffer.Integer >= -0x10000000L && buffer.Integer <= 0x0FFFFFFFL)
					{
						stream.WriteByte(0x04);
						WriteU29((int)buffer.Integer & 0x1FFFFFFF);
					}
					else
					{
						WriteDouble(buffer.Integer);
					}
					break;
				case BufferValueType.Real:
					WriteDouble(buffer.Real);
					break;
				case BufferValueType.String:
					stream.WriteByte(0x06);
					byte[] bytes = Encoding.UTF8.GetBytes(buffer.String);
					WriteString(bytes, bytes.Length);
					break;
				default:
					// AMF3 undefined
					stream.WriteByte(0x00);
					break;
			}
		}

		public void AddObjectEnd()
		{
			// The empty name ends the dynamic members.
			stream.WriteByte(0x01);
			levels.Pop();
		}

		public void AddListEnd()
		{
			levels.Pop();
		}

		public void Write()
		{
			levels.Clear();
			stream.Flush();
		}

		private void WriteKey()
		{
			if (levels.Count > 0 && levels.Peek())
			{
				WriteString(buffer.key.bytes, buffer.key.lengthKey);
			}
		}

		/// <summary>
		/// Inline string: U29 (length &lt;&lt; 1 | 1), then the bytes.
		/// </summary>
		private void WriteString(byte[] bytes, int length)
		{
			WriteU29((length << 1) | 1);
			stream.Write(bytes, 0, length);
		}

		private void WriteDouble(double value)
		{
			stream.WriteByte(0x05);
			long bits = BitConverter.DoubleToInt64Bits(value);
			for (int shift = 56; shift >= 0; shift -= 8)
			{
				stream.WriteByte((byte)(bits >> shift));
			}
		}

		/// <summary>
		/// 7 bits per byte, high bit set while more follow; a fourth byte carries 8 bits.
		/// </summary>
		private void WriteU29(int value)
		{
			if (value < 0x80)
			{
				stream.WriteByte((byte)value);
			}
			else if (value < 0x4000)
			{
				stream.WriteByte((byte)((value >> 7) | 0x80));
				stream.WriteByte((byte)(value & 0x7F));
			}
			else if (value < 0x200000)
			{
				stream.WriteByte((byte)((value >> 14) | 0x80));
				stream.WriteByte((byte)(((value >> 7) & 0x7F) | 0x80));
				stream.WriteByte((byte)(value & 0x7F));
			}
			else
			{
				stream.WriteByte((byte)(((value >> 22) & 0x7F) | 0x80));
				stream.WriteByte((byte)(((value >> 15) & 0x7F) | 0x80));
				stream.WriteByte((byte)(((value >> 8) & 0x7F) | 0x80));
				stream.WriteByte((byte)(value & 0xFF));
			}
		}
	}
}
