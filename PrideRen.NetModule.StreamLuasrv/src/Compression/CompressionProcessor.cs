/*
 * Compresses and decompresses a byte range of a MemoryStream in place, through the IProcessor
 * steps AfterSerialize (deflate) and BeforeDeserialize (inflate). Each direction keeps its own
 * codec, reset on every call and kept for the instance's lifetime. Output is gathered in a
 * growable result buffer, sized in 4096-byte steps by ExpandResultBuffer, then written back over
 * the input at the same offset. Four running totals record byte counts before and after each
 * direction.
 */
using System;

using Unity.IL2CPP.CompilerServices;

using PrideRen.NetModule.StreamLuasrv.Ionic.Zlib;

namespace PrideRen.NetModule.StreamLuasrv.Compression
{
	[Il2CppSetOption(Option.NullChecks, false)]
	[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
	public class CompressionProcessor : NetModule.StreamSocket.IProcessor
	{
		/// <summary>
		/// Granularity of result buffer sizes; every size ExpandResultBuffer picks is a multiple of
		/// this value.
		/// </summary>
		private const int AligmentSize = 4096; 

		/// <summary>
		/// Compression codec, created once and reset at the start of each AfterSerialize call so no
		/// stream state carries between calls.
		/// </summary>
		private ZlibCodec deflate;
		private ZlibCodec inflate;
		/// <summary>
		/// Collects deflated output across loop iterations; deflateResultBufferSize holds its
		/// allocated length, which only grows.
		/// </summary>
		private byte[] deflateResultBuffer;
		private int deflateResultBufferSize;
		private byte[] inflateResultBuffer;
		private int inflateResultBufferSize;

		/// <summary>
		/// Running byte totals, updated with Interlocked.Add and exposed read-only through the
		/// properties below.
		/// </summary>
		long sizeBeforeCompressing;
		long sizeBeforeDecompressing;
		long sizeAfterCompressing;
		long sizeAfterDecompressing;
		public long SizeBeforeCompressing { get { return sizeBeforeCompressing; } }
		public long SizeBeforeDecompressing { get { return sizeBeforeDecompressing; } }
		public long SizeAfterCompressing { get { return sizeAfterCompressing; } }
		public long SizeAfterDecompressing { get { return sizeAfterDecompressing; } }

		public CompressionProcessor(PrideRen.NetModule.StreamLuasrv.Ionic.Zlib.CompressionLevel level)
		{
			sizeBeforeCompressing = 0;
			sizeBeforeDecompressing = 0;
			sizeAfterCompressing = 0;
			sizeAfterDecompressing = 0;

			deflate = new ZlibCodec();
			deflate.Strategy = PrideRen.NetModule.StreamLuasrv.Ionic.Zlib.CompressionStrategy.Default;
			deflate.InitializeDeflate(level, true);
			deflate.OutputBuffer = new byte[Ionic.Zlib.ZlibConstants.WorkingBufferSizeDefault];
			deflateResultBufferSize = 0;
			// Starts from a null buffer and size 0, so this allocates an initial 4096-byte buffer.
			deflateResultBuffer = ExpandResultBuffer(deflateResultBuffer, AligmentSize, ref deflateResultBufferSize);

			inflate = new ZlibCodec();
			inflate.InitializeInflate(true);
			inflate.AvailableBytesIn = 0;
			inflate.OutputBuffer = new byte[Ionic.Zlib.ZlibConstants.WorkingBufferSizeDefault];
			inflateResultBufferSize = 0;
			inflateResultBuffer = ExpandResultBuffer(inflateResultBuffer, AligmentSize, ref inflateResultBufferSize);
		}

		~CompressionProcessor()
		{
			deflate.EndDeflate();
			inflate.EndInflate();
		}

		public int AfterSerialize(System.IO.MemoryStream stream, int offset, int size)
		{
			deflate.ResetDeflate();
			// Reads input straight from the stream's underlying array, so offset and size refer to
			// positions in that array.
			deflate.InputBuffer = stream.GetBuffer();
			deflate.NextIn = offset;
			deflate.AvailableBytesIn = size;

			System.Threading.Interlocked.Add(ref sizeBeforeCompressing, size);
			
			int rc = 0;
			int compressionOutputBufferLen = Ionic.Zlib.ZlibConstants.WorkingBufferSizeDefault;
			int totalOffset = 0;
			// Loops while input remains or the last call filled the whole 16384-byte working
			// buffer, since a full buffer means more output may be pending.
			do
			{
				deflate.NextOut = 0;
				deflate.AvailableBytesOut = compressionOutputBufferLen;
				rc = deflate.Deflate(Ionic.Zlib.FlushType.None);
				if (rc != Ionic.Zlib.ZlibConstants.Z_OK && rc != Ionic.Zlib.ZlibConstants.Z_STREAM_END)
					throw new Exception("deflating: " + deflate.Message);

				int chunkWritten = compressionOutputBufferLen - deflate.AvailableBytesOut;
				int allocateSize = totalOffset + chunkWritten;
				if (allocateSize > deflateResultBufferSize)
					deflateResultBuffer = ExpandResultBuffer(deflateResultBuffer, allocateSize, ref deflateResultBufferSize);
				for (int i = 0; i < chunkWritten; i++)
					deflateResultBuffer[totalOffset++] = deflate.OutputBuffer[i];
			} while (deflate.AvailableBytesIn > 0 || deflate.AvailableBytesOut == 0);

			// flush
			do
			{
				deflate.NextOut = 0;
				deflate.AvailableBytesOut = compressionOutputBufferLen;
				// The Finish pass drains whatever the codec still holds, repeating until a call
				// leaves room in the working buffer.
				rc = deflate.Deflate(Ionic.Zlib.FlushType.Finish);

				if (rc != Ionic.Zlib.ZlibConstants.Z_STREAM_END && rc != Ionic.Zlib.ZlibConstants.Z_OK)
					throw new Exception("deflating: " + deflate.Message);

				int chunkWritten = compressionOutputBufferLen - deflate.AvailableBytesOut;
				int allocateSize = totalOffset + chunkWritten;
				if (allocateSize > deflateResultBufferSize)
					deflateResultBuffer = ExpandResultBuffer(deflateResultBuffer, allocateSize, ref deflateResultBufferSize);
				for (int i = 0; i < chunkWritten; i++)
					deflateResultBuffer[totalOffset++] = deflate.OutputBuffer[i];
			}
			while (deflate.AvailableBytesIn > 0 || deflate.AvailableBytesOut == 0);

			// Written back only after all input is consumed, so overwriting the source range
			// cannot disturb reading; e.g. offset 8 with 300 output bytes returns 308. Write does
			// not shrink the stream, so the return value, not stream.Length, marks the end.
			stream.Position = offset;
			stream.Write(deflateResultBuffer, 0, totalOffset);
			int result = (int)stream.Position;

			System.Threading.Interlocked.Add(ref sizeAfterCompressing, result - offset);
			return result;
		}

		/// <summary>
		/// Mirror of AfterSerialize using the inflate codec: restores the range in place and
		/// returns its end position, growing the stream when output is longer than input.
		/// </summary>
		public int BeforeDeserialize(System.IO.MemoryStream stream, int offset, int size)
		{
			inflate.ResetInflate();
			inflate.InputBuffer = stream.GetBuffer();
			inflate.NextIn = offset;
			inflate.AvailableBytesIn = size;

			System.Threading.Interlocked.Add(ref sizeBeforeDecompressing, size);

			int rc = 0;
			int compressionOutputBufferLen = Ionic.Zlib.ZlibConstants.WorkingBufferSizeDefault;
			int totalOffset = 0;
			do
			{
				inflate.NextOut = 0;
				inflate.AvailableBytesOut = compressionOutputBufferLen;
				rc = inflate.Inflate(Ionic.Zlib.FlushType.None);

				// Any other return code, such as a data error from malformed input, aborts with
				// the codec's message.
				if (rc != Ionic.Zlib.ZlibConstants.Z_OK && rc != Ionic.Zlib.ZlibConstants.Z_STREAM_END)
					throw new Exception("inflating: " + inflate.Message);
				
				int chunkWritten = compressionOutputBufferLen - inflate.AvailableBytesOut; 
				int allocateSize = totalOffset + chunkWritten;
				if (allocateSize > inflateResultBufferSize)
					inflateResultBuffer = ExpandResultBuffer(inflateResultBuffer, allocateSize, ref inflateResultBufferSize);
				for (int i = 0; i < chunkWritten; i++)
					inflateResultBuffer[totalOffset++] = inflate.OutputBuffer[i];
			} while (inflate.AvailableBytesIn > 0 || inflate.AvailableBytesOut == 0);

			// flush
			do
			{
				inflate.NextOut = 0;
				inflate.AvailableBytesOut = compressionOutputBufferLen;
				rc = inflate.Inflate(Ionic.Zlib.FlushType.Finish);

				if (rc != Ionic.Zlib.ZlibConstants.Z_STREAM_END && rc != Ionic.Zlib.ZlibConstants.Z_OK)
					throw new Exception("inflating: " + inflate.Message);

				int chunkWritten = compressionOutputBufferLen - inflate.AvailableBytesOut;
				int allocateSize = totalOffset + chunkWritten;
				if (allocateSize > inflateResultBufferSize)
					inflateResultBuffer = ExpandResultBuffer(inflateResultBuffer, allocateSize, ref inflateResultBufferSize);
				for (int i = 0; i < chunkWritten; i++)
					inflateResultBuffer[totalOffset++] = inflate.OutputBuffer[i];
			}
			while (inflate.AvailableBytesIn > 0 || inflate.AvailableBytesOut == 0);

			stream.Position = offset;
			stream.Write(inflateResultBuffer, 0, totalOffset);
			int result = (int)stream.Position;

			System.Threading.Interlocked.Add(ref sizeAfterDecompressing, result - offset);
			return result;
		}

		public void Clear()
		{
		}

		/// <summary>
		/// Rounds size up to a multiple of AligmentSize and reallocates only when that exceeds
		/// currentSize, copying the first currentSize bytes; e.g. size 5000 gives 2 blocks, 8192,
		/// while 4096 stays 4096.
		/// </summary>
		private byte[] ExpandResultBuffer(byte[] buffer, int size, ref int currentSize)
		{
			int newSize = (size / AligmentSize + (size % AligmentSize > 0 ? 1 : 0)) * AligmentSize;
			if (currentSize >= newSize)
				return buffer;
			if (size > newSize)
			{
				Logs.AddFormat("Epic fail! size({0}) >= newSize{1}", LoggerLevel.FATAL, size, newSize); 
				return null;
			}

			byte[] result = new byte[newSize];
			for (int i = 0; i < currentSize; i++)
				result[i] = buffer[i];
			currentSize = newSize;
			return result; 
		}
	}

}
