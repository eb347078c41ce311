/*
 * Holds the single value currently being read or written during stream serialization, tagged with
 * its value type, along with where it belongs: a text key or a numeric index, plus a nesting
 * level. SaveId and RestoreId bracket a step into a nested level. The caller saves the current key
 * or index into its own storage, the buffer is reused inside, and the saved identifier is put back
 * afterwards. Keys sit in a fixed 256-byte store and are copied through raw pointers.
 */
using System;
using System.Text;
using Unity.IL2CPP.CompilerServices;

namespace PrideRen.StreamSerialization {

	/// <summary>
	/// IL2CPP null and array bounds checks are turned off here, so the pointer copies rely on
	/// lengths staying within MAX_KEY_SIZE and on callers passing destinations that are large
	/// enough.
	/// </summary>
	[Il2CppSetOption (Option.NullChecks, false)]
	[Il2CppSetOption	(Option.ArrayBoundsChecks, false)]
	public class Buffer {

		public Buffer() {
			key = new KeyString ();
			parserKeyBuffer = new KeyString ();
			Integer = 0L;
			Real = 0.0;
			Boolean = false;
			String = string.Empty;
			level = 0;
			Clear ();
		}

		public BufferValueType ValueType { get; private set; }
		public long Integer { get; private set; }
		public double Real { get; private set; }
		public bool Boolean { get; private set; }
		public string String { get; private set; }

		public KeyString parserKeyBuffer;
		public int parserIndexBuffer;

		// Key e.g. ["key"]
		public int index;
		public KeyString key;
		public int level;

		/// <summary>
		/// If index have key => [KEY] else [INDEX]
		/// </summary>
		public bool IdIsKey { 
			get { 
				return !key.IsEmpty();
			}
		}

		/// <summary>
		/// Saves the identifier.
		/// If key is setted => overwrite value in specified buffer for saving this key and result will result bigger zero
		/// If key is not specified reuse specified buffer index for saving it, then returns -1
		/// </summary>
		/// <param name="savedKey">Specified buffer for saving KEY.</param>
		/// <param name="savedIndex">Specified buffer for saving INDEX.</param>
		public unsafe int SaveId(byte* savedKey, int* savedIndex) {
			// For the key "id" this copies 2 bytes into savedKey, sets *savedIndex to -1 and
			// returns 2. Without a key it stores index and returns -1, which is the value
			// RestoreId tests. savedKey must hold at least lengthKey bytes.
			if (key.lengthKey>0) {
				*savedIndex = -1;
				level++;
				return key.Copy (savedKey);
			}
			*savedIndex = index;
			level++;
			return -1;
		}

		/// <summary>
		/// Undoes the level increment made by SaveId, so each SaveId needs exactly one matching
		/// RestoreId, and leaves the value type Undefined.
		/// </summary>
		public unsafe void RestoreId(byte* savedKey, int savedIndex, int resultSaveId) {
			level--;
			ValueType = BufferValueType.Undefined;
			if (resultSaveId >= 0) {
				index = -1;
				key.Set (savedKey, resultSaveId);
			} else {
				key.Clear ();
				index = savedIndex;
			}
		}

		/// <summary>
		/// Clearing keeps the stored Integer, Real, Boolean and String values; only ValueType marks
		/// which one, if any, is current.
		/// </summary>
		public void Clear() {
			key.Clear ();
			index = -1;
			ValueType = BufferValueType.Undefined;
		}

		public void SetValue(long value) {
			Integer = value;
			ValueType = BufferValueType.Integer;
		}

		public void SetValue(double value) {
			Real = value;
			ValueType = BufferValueType.Real;
		}

		public void SetValue(string value) {
			String = value;
			// A null string is recorded as Null rather than String.
			ValueType = null != value ? BufferValueType.String: BufferValueType.Null;
		}

		public void SetValue (char value) {
			// A char is stored by its code, so 'A' becomes Integer 65.
			Integer = Convert.ToInt64 (value);
			ValueType = BufferValueType.Integer;
		}

		public void SetValue(bool value) {
			Boolean = value;
			ValueType = BufferValueType.Boolean;
		}

		public void SetNullValue() {
			ValueType = BufferValueType.Null;
		}

		public void SetUndefinedValue() {
			ValueType = BufferValueType.Undefined;
		}

		/// <summary>
		/// With a key, the id prints quoted, as in {Buffer: ["id"] = (Integer) _5_}; otherwise the
		/// index prints bare.
		/// </summary>
		public override string ToString() {
			return string.Format("{{Buffer: [{0}] = ({1}) _{2}_}}", 
				IdIsKey ? '\"' + key.ToString() + '\"' : index.ToString(),
				ValueType, GetValueString());
		}

		public string GetValueString() {
			switch (ValueType) {
			case BufferValueType.Boolean:
				return Boolean.ToString();
			case BufferValueType.Integer:
				return Integer.ToString();
			case BufferValueType.Null:
				return "Null";
			case BufferValueType.Real:
				return Real.ToString();
			case BufferValueType.String:
				return String.ToString();
			default:
				return "Undefined";
			}
		}

		[Il2CppSetOption (Option.NullChecks, false)]
		[Il2CppSetOption	(Option.ArrayBoundsChecks, false)]
		public class KeyString {

			public const int MAX_KEY_SIZE = 256;

			public KeyString() {
				lengthKey = 0;
				bytes = new byte[MAX_KEY_SIZE];
			}

			public int lengthKey;
			public byte[] bytes;
			public string originalString;

			/// <summary>
			/// Only the length is reset; the old bytes stay in the array but are ignored.
			/// </summary>
			public void Clear() {
				lengthKey = 0;
			}

			public bool IsEmpty()  {
				return lengthKey < 1 || null==bytes;
			}

			public override string ToString ()  {
				if (IsEmpty()) {
					return string.Empty;
				}
				//ASCII encoding - 8bit char
				return Encoding.ASCII.GetString(bytes, 0, lengthKey);
			}

			public unsafe void Set (KeyString other) {
				originalString = other.originalString;
				lengthKey = other.lengthKey;
				fixed(byte* pSrc = other.bytes) {
					fixed(byte* pDst = bytes) {
						byte* src = pSrc;
						byte* dst = pDst;
						for(int i=0;i<lengthKey; ++i) {
							*dst = *src;
							++src;
							++dst;
						}
					}
				}
			}

			public unsafe void Set(byte* otherBytes, int length) {
				// Raw bytes carry no source text, so originalString is dropped. A length over 256
				// is cut to 256, and a negative length leaves the key empty.
				originalString = null;
				lengthKey = length;
				if ( lengthKey > MAX_KEY_SIZE ) {
					lengthKey = MAX_KEY_SIZE;
				}
				fixed(byte* pDst = bytes) {
					byte* src = otherBytes;
					byte* dst = pDst;
					for(int i=0; i<lengthKey; ++i) {
						*dst = *src;
						++src;
						++dst;
					}
				}
			}

			/// <summary>
			/// Sets the key from text as its UTF-8 bytes, cut like Set(byte*, int); ToString gives
			/// the text back only when it is ASCII.
			/// </summary>
			public unsafe void Set(string value) {
				byte[] valueBytes = Encoding.UTF8.GetBytes(value);
				fixed(byte* pSrc = valueBytes) {
					Set(pSrc, valueBytes.Length);
				}
				// The pointer overload of Set nulls originalString, so the text is stored only
				// after that call.
				originalString = value;
			}

			/// <summary>
			/// Writes lengthKey bytes to otherBytes and returns that count; the destination needs
			/// room for up to MAX_KEY_SIZE bytes.
			/// </summary>
			public unsafe int Copy(byte* otherBytes) {
				fixed(byte* pSrc = bytes) {
					byte* dst = otherBytes;
					byte* src = pSrc;
					for(int i=0; i<lengthKey; ++i) {
						*dst = *src;
						++dst;
						++src;
					}
				}
				return lengthKey;
			}
		}
	}

}
