using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrideRen.StreamSerialization.Amf3Serialization
{
	/// <summary>
	/// Reads one AMF3 value from the stream's current position, a byte at a time and never past
	/// the value, since the stream is reused and longer than the frame. Reads null (and undefined
	/// as null), booleans, integers, doubles, strings (inline or by reference), dense arrays and
	/// dynamic objects (inline or referenced traits); anything else gives Error.
	/// A container start leaves the buffer Undefined; its elements are read with ParseListElement /
	/// ParseObjectElement, and a nested container is read to its end before the next element.
	/// </summary>
	public class Amf3Parser : IStreamParser
	{
		private Stream stream;
		private Buffer buffer;
		private ParseValueResult lastValueResult;
		/// <summary>
		/// Element counts of the open lists, innermost last.
		/// </summary>
		private readonly List<int> listCounts = new List<int>();
		/// <summary>
		/// AMF3 reference tables: non-empty strings read so far and the number of traits.
		/// </summary>
		private readonly List<string> strings = new List<string>();
		private int traitsCount;

		public Amf3Parser()
		{
			buffer = new Buffer();
		}

		public Amf3Parser(MemoryStream stream) : this()
		{
			this.stream = stream;
		}

		public void SetStream(Stream stream)
		{
			this.stream = stream;
		}

		public Buffer GetBuffer()
		{
			return buffer;
		}

		public void SetBuffer(Buffer buffer)
		{
			this.buffer = buffer;
		}

		/// <summary>
		/// Forgets the previous value; the next read starts wherever the stream is positioned then.
		/// </summary>
		public void Clear()
		{
			buffer.Clear();
			lastValueResult = ParseValueResult.Undefined;
			listCounts.Clear();
			strings.Clear();
			traitsCount = 0;
		}

		public ParseValueResult GetLastValueResult()
		{
			return lastValueResult;
		}

		public ParseValueResult ParseValue()
		{
			try
			{
				lastValueResult = ReadValue();
			}
			catch (EndOfStreamException)
			{
				lastValueResult = ParseValueResult.Error;
			}
			return lastValueResult;
		}

		/// <summary>
		/// Reads the next member name into buffer.key and its value; the empty name ends the object.
		/// </summary>
		public ParseElementResult ParseObjectElement()
		{
			string name;
			try
			{
				name = ReadString();
			}
			catch (EndOfStreamException)
			{
				name = null;
			}
			if (name == null)
			{
				lastValueResult = ParseValueResult.Error;
				return ParseElementResult.Error;
			}
			if (name.Length == 0)
			{
				lastValueResult = ParseValueResult.ObjectEnd;
				return ParseElementResult.ContainerEndAndBufferWithoutValue;
			}
			buffer.key.Set(name);
			return ToElementResult(ParseValue());
		}

		/// <summary>
		/// context is the index of the element read last, -1 before the first.
		/// </summary>
		public ParseElementResult ParseListElement(ref int context)
		{
			int last = listCounts.Count - 1;
			if (last < 0)
			{
				lastValueResult = ParseValueResult.Error;
				return ParseElementResult.Error;
			}
			if (++context >= listCounts[last])
			{
				listCounts.RemoveAt(last);
				lastValueResult = ParseValueResult.ListEnd;
				return ParseElementResult.ContainerEndAndBufferWithoutValue;
			}
			buffer.key.Clear();
			buffer.index = context;
			return ToElementResult(ParseValue());
		}

		private static ParseElementResult ToElementResult(ParseValueResult valueResult)
		{
			return valueResult == ParseValueResult.Error ? ParseElementResult.Error : ParseElementResult.NextElementExistsAndBufferWithValue;
		}

		private ParseValueResult ReadValue()
		{
			switch (ReadByte())
			{
				case 0x00:
				case 0x01:
					buffer.SetNullValue();
					return ParseValueResult.NextValue;
				case 0x02:
					buffer.SetValue(false);
					return ParseValueResult.NextValue;
				case 0x03:
					buffer.SetValue(true);
					return ParseValueResult.NextValue;
				case 0x04:
				{
					int value = ReadU29();
					if ((value & 0x10000000) != 0)
					{
						value -= 0x20000000;
					}
					buffer.SetValue((long)value);
					return ParseValueResult.NextValue;
				}
				case 0x05:
				{
					long bits = 0;
					for (int i = 0; i < 8; i++)
					{
						bits = (bits << 8) | (long)ReadByte();
					}
					buffer.SetValue(BitConverter.Int64BitsToDouble(bits));
					return ParseValueResult.NextValue;
				}
				case 0x06:
				{
					string value = ReadString();
					if (value == null)
					{
						return ParseValueResult.Error;
					}
					buffer.SetValue(value);
					return ParseValueResult.NextValue;
				}
				case 0x09:
				{
					// Inline dense array only: no reference, no associative part.
					int header = ReadU29();
					if ((header & 1) == 0 || ReadString() != string.Empty)
					{
						return ParseValueResult.Error;
					}
					listCounts.Add(header >> 1);
					buffer.SetUndefinedValue();
					return ParseValueResult.ListStart;
				}
				case 0x0A:
				{
					int traits = ReadU29();
					if ((traits & 0x03) == 0x01)
					{
						// Traits by reference; only dynamic traits without sealed members are kept.
						if ((traits >> 2) >= traitsCount)
						{
							return ParseValueResult.Error;
						}
					}
					else if (traits == 0x0B)
					{
						traitsCount++;
						// Class name, not used.
						if (ReadString() == null)
						{
							return ParseValueResult.Error;
						}
					}
					else
					{
						return ParseValueResult.Error;
					}
					buffer.SetUndefinedValue();
					return ParseValueResult.ObjectStart;
				}
				default:
					return ParseValueResult.Error;
			}
		}

		/// <summary>
		/// Inline or referenced string; null for a reference to a string not read yet.
		/// </summary>
		private string ReadString()
		{
			int header = ReadU29();
			if ((header & 1) == 0)
			{
				int index = header >> 1;
				return index < strings.Count ? strings[index] : null;
			}
			int length = header >> 1;
			if (length == 0)
			{
				return string.Empty;
			}
			byte[] bytes = new byte[length];
			for (int offset = 0; offset < length; )
			{
				int read = stream.Read(bytes, offset, length - offset);
				if (read < 1)
				{
					throw new EndOfStreamException();
				}
				offset += read;
			}
			string value = Encoding.UTF8.GetString(bytes);
			strings.Add(value);
			return value;
		}

		private int ReadU29()
		{
			int value = 0;
			for (int i = 0; i < 3; i++)
			{
				int b = ReadByte();
				value = (value << 7) | (b & 0x7F);
				if ((b & 0x80) == 0)
				{
					return value;
				}
			}
			return (value << 8) | ReadByte();
		}

		private int ReadByte()
		{
			int b = stream.ReadByte();
			if (b < 0)
			{
				throw new EndOfStreamException();
			}
			return b;
		}
	}
}
