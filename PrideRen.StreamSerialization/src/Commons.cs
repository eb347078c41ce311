/*
 * Shared runtime helpers for stream (de)serialization. They attach one Buffer to a parser or
 * composer, walk list and object containers element by element, and convert the value the parser
 * last placed in that buffer into primitive types. Value readers first check that a plain value
 * was parsed and that its BufferValueType fits the requested type, then convert it with checked
 * casts or Convert. Container helpers call ParseListElement or ParseObjectElement repeatedly and
 * hand each element to a serializer callback or an element function. PutValue overloads go the
 * other way: they load the composer's buffer and then call AddValue.
 */
#define SUPRESS_DEBUG_LOGS

namespace PrideRen.StreamSerialization
{
    using System;
    using System.Collections.Generic;
	using Unity.IL2CPP.CompilerServices;

	/// <summary>
	/// These attributes tell IL2CPP to emit this class's methods without its generated null checks
	/// and array-bounds checks.
	/// </summary>
	[Il2CppSetOption(Option.NullChecks, false)]
	[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
	public static class Commons
	{
		#region ValueTypes
		/// <summary>
		/// Cached Type objects, compared with == in GetValueAs, IsDesiredTypeMatchToValueType and
		/// IsHandledPrimitiveValueType to pick a branch.
		/// </summary>
		private static readonly Type FloatType = typeof(float);
		private static readonly Type DoubleType = typeof(double);
		private static readonly Type IntType = typeof(int);
		private static readonly Type UIntType = typeof(uint);
		private static readonly Type LongType = typeof(long);
		private static readonly Type ULongType = typeof(ulong);
		private static readonly Type ShortType = typeof(short);
		private static readonly Type UShortType = typeof(ushort);
		private static readonly Type ByteType = typeof(byte);
		private static readonly Type SByteType = typeof(sbyte);
		private static readonly Type StringType = typeof(string);
		private static readonly Type BoolType = typeof(bool);
		private static readonly Type CharType = typeof(char);
		private static readonly Type ObjectType = typeof(object);
		private static readonly Type DecimalType = typeof(decimal);
		#endregion

		/// <summary>
		/// Makes the parser and the caller's ref field share one Buffer. An existing buffer on the
		/// parser is reused; otherwise a new one is created and attached, so later calls on the
		/// same parser find it. Serializers pass their own static buffer field by ref.
		/// </summary>
		public static void GetBuffer(IStreamParser streamParser, ref Buffer buffer)
		{
			Buffer _buffer = streamParser.GetBuffer();
			if (_buffer == null)
			{
				buffer = new PrideRen.StreamSerialization.Buffer();
				streamParser.SetBuffer(buffer);
			}
			else
			{
				buffer = _buffer;
			}
		}

		/// <summary>
		/// Composer counterpart with the same reuse-or-attach rule; the PutValue overloads rely on
		/// the composer already holding a buffer set this way.
		/// </summary>
		public static void GetBuffer(IStreamComposer streamComposer, ref Buffer buffer)
		{
			Buffer _buffer = streamComposer.GetBuffer();
			if (_buffer == null)
			{
				buffer = new PrideRen.StreamSerialization.Buffer();
				streamComposer.SetBuffer(buffer);
			}
			else
			{
				buffer = _buffer;
			}
		}

		#region ForCodegen

		/// <summary>
		/// Context for container (class or struct) deserialization. Use in generated code
		/// </summary>
		/// <param name="streamParser">Stream reader based on Stream</param>
		/// <returns>Object with restored state</returns>
		/// <exception cref="System.Exception">Error from next deserialization</exception>
		public static object DeserializeContainer(IStreamParser streamParser, IStreamSerializer streamSerializer, bool containerIsList = false)
		{
			// Starts from a boxed zeroed value for structs and from null for classes, so the
			// callback must create the instance when it is handed null, as
			// TreeNodeStreamSerializer's callback does. If the buffer holds Null at the start,
			// this default is returned unchanged.
			var result = GetDefault(streamSerializer.GetTargetType());

			ProcessContainer(streamParser, streamSerializer, ref result, false, containerIsList);

			return result;
		}

		/// <summary>
		/// Same walk as DeserializeContainer, but applied to an existing object, so a Null buffer
		/// at the start is an error instead of a default.
		/// </summary>
		public static void UpdateContainer(IStreamParser streamParser, IStreamSerializer streamSerializer, object serializable, bool containerIslist = false)
		{
			ProcessContainer(streamParser, streamSerializer, ref serializable, true, containerIslist);
		}

		/// <summary>
		/// Shared loop for both entry points. The object travels through the callback by ref, so
		/// the callback can replace it, for example by creating the instance or changing a boxed
		/// struct, and the final reference is written back to serializable.
		/// </summary>
		public static void ProcessContainer(IStreamParser streamParser, IStreamSerializer streamSerializer, ref object serializable, bool isUpdate, bool containerIslist)
		{
			Buffer buffer = streamParser.GetBuffer();

			if (buffer.ValueType == BufferValueType.Null)
			{
				// An update needs a container to apply to, so a null value is rejected; plain
				// deserialization just returns the default it was given.
				if (isUpdate)
				{
					throw new NullReferenceException(string.Format("{0}<{1}>({2}) buffer.ValueType is Null at start of update", GetMethodName(isUpdate), streamSerializer.GetTargetType(), (containerIslist ? "AsList" : string.Empty)));
				}
				else
				{
					return;
				}
			}

			// Passed by ref to every ParseListElement call, so the parser carries the index from
			// one element to the next; it starts at -1, before the first element.
			int listIndex = -1;
			ParseElementResult elementResult = containerIslist ? streamParser.ParseListElement(ref listIndex) : streamParser.ParseObjectElement();

			// Local handed to the callback by ref; any reassignment the callback makes lands here
			// and is copied out after the loop.
			var contextAsObject = serializable;

			// ContainerEndAndBufferWithValue means this element is the last one, so it is still
			// processed before the loop stops. Any other result ends the loop without processing.
			while (elementResult == ParseElementResult.NextElementExistsAndBufferWithValue || elementResult == ParseElementResult.ContainerEndAndBufferWithValue)
			{
				streamSerializer.DesrializationCallback(streamParser, ref contextAsObject);

				if (elementResult == ParseElementResult.ContainerEndAndBufferWithValue)
				{
					break;
				}

				elementResult = containerIslist ? streamParser.ParseListElement(ref listIndex) : streamParser.ParseObjectElement();
			}

			// Written back before the Error check, so the ref already reflects the elements
			// applied so far when the exception below is thrown.
			serializable = contextAsObject;

			// A loop exit on any other result is taken as a normal end; only Error throws.
			if (elementResult == ParseElementResult.Error)
			{
				throw new Exception(string.Format("{0}<{1}>({2}): by parserResult=Error", GetMethodName(isUpdate), streamSerializer.GetTargetType(), (containerIslist ? "AsList" : string.Empty)));
			}
		}

		/// <summary>
		/// Context for List deserialization. Use in generic methods
		/// </summary>
		/// <param name="streamParser">Stream reader based on Stream</param>
		/// <returns>Object with restored state</returns>
		/// <exception cref="System.Exception">Error from next deserialization</exception>
		public static T GetList<T, TVal>(IStreamParser streamParser, Func<IStreamParser, TVal> getElementFunc) where T : IList<TVal>, new()
		{
			Buffer buffer = streamParser.GetBuffer();

			// A Null value yields default(T), which for a class list type such as List<TreeNode>
			// is null, not an empty list.
			if (buffer.ValueType == BufferValueType.Null)
			{
				return default(T);
			}
			else if (buffer.ValueType != BufferValueType.Undefined)
			{
				throw new Exception(string.Format("ListValue<{0}>() buffer.ValueType isn't Undefined at start of deserialization", typeof(T)));
			}

			var list = new T();

			int listIndex = -1;
			ParseElementResult elementResult = streamParser.ParseListElement(ref listIndex);

			while (elementResult == ParseElementResult.NextElementExistsAndBufferWithValue || elementResult == ParseElementResult.ContainerEndAndBufferWithValue)
			{
				// getElementFunc reads the current element, possibly recursing into nested
				// containers, and Add appends it, so the list keeps stream order.
				list.Add(getElementFunc.Invoke(streamParser));

				if (elementResult == ParseElementResult.ContainerEndAndBufferWithValue)
				{
					break;
				}

				elementResult = streamParser.ParseListElement(ref listIndex);
			}

			// Same end rule as ProcessContainer: only Error is reported.
			if (elementResult == ParseElementResult.Error)
			{
				throw new Exception(string.Format("ListValue<{0}>(): by ParseElementResult.Error", typeof(T)));
			}

			return list;
		}

		/// <summary>
		/// Context for Dictionary deserialization. Use in generic methods
		/// </summary>
		/// <param name="streamParser">Stream reader based on Stream</param>
		/// <returns>Object with restored state</returns>
		/// <exception cref="System.Exception">Error from next deserialization</exception>
		public static T GetDictionary<T, TKey, TVal>(IStreamParser streamParser, Func<IStreamParser, TVal> getElementFunc) where T : IDictionary<TKey, TVal>, new()
		{
			Buffer buffer = streamParser.GetBuffer();

			if (buffer.ValueType == BufferValueType.Null)
			{
				return default(T);
			}
			else if (buffer.ValueType != BufferValueType.Undefined)
			{
				throw new Exception(string.Format("ListValue<{0}>() buffer.ValueType isn't Undefined at start of deserialization", typeof(T)));
			}

			// Each object member becomes one entry, with its key taken from the buffer's key
			// through GeKeyAs and its value from getElementFunc.
			var dictionary = new T();

			ParseElementResult elementResult = streamParser.ParseObjectElement();
			while (elementResult == ParseElementResult.NextElementExistsAndBufferWithValue || elementResult == ParseElementResult.ContainerEndAndBufferWithValue)
			{
				// C# evaluates arguments left to right, so the key is read from the buffer before
				// getElementFunc parses the value. With a Dictionary, a repeated key makes Add
				// throw ArgumentException.
				dictionary.Add(GeKeyAs<TKey>(streamParser.GetBuffer()), getElementFunc.Invoke(streamParser));

				if (elementResult == ParseElementResult.ContainerEndAndBufferWithValue)
				{
					break;
				}

				elementResult = streamParser.ParseObjectElement();
			}

			if (elementResult == ParseElementResult.Error)
			{
				throw new Exception(string.Format("ListValue<{0}>(): by ParseElementResult.Error", typeof(T)));
			}

			return dictionary;
		}
		#endregion

		#region DeserializeValue

		public static T DeserializeValue<T>(IStreamParser streamParser)
		{
			// Both checks run before any conversion, so a container start or a mismatched type
			// throws before the buffer value is read; GetValueAs then repeats the match check.
			CheckLastValueResult(streamParser, typeof(T));

			DesiredTypeMatchToValueTypeCheck(typeof(T), streamParser.GetBuffer().ValueType);

			return GetValueAs<T>(streamParser.GetBuffer());
		}

		public static double DeserializeDouble(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, DoubleType);

			DesiredTypeMatchToValueTypeCheck(DoubleType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Real)
			{
				return buffer.Real;
			}
			else
			{
				// An Integer widens to double and rounds above 2^53, so 9007199254740993 becomes
				// 9007199254740992.
				return buffer.Integer;
			}
		}

		public static float DeserializeFloat(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, FloatType);

			DesiredTypeMatchToValueTypeCheck(FloatType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Real)
			{
				// This cast is not checked, so a Real outside the float range becomes infinity
				// instead of throwing.
				return (float)buffer.Real;
			}
			else
			{
				// Widening long to float rounds above 2^24, so 16777217 becomes 16777216.
				return buffer.Integer;
			}
		}

		public static long DeserializeLong(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, LongType);

			DesiredTypeMatchToValueTypeCheck(LongType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				return buffer.Integer;
			}
			else
			{
				// A Real is truncated toward zero, so 3.9 gives 3 and -3.9 gives -3; checked
				// throws OverflowException for NaN and for values outside the long range.
				return checked((long)buffer.Real);
			}
		}

		public static ulong DeserializeULong(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, ULongType);

			DesiredTypeMatchToValueTypeCheck(ULongType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				// checked rejects negatives: an Integer of -1 throws OverflowException instead of
				// wrapping to 18446744073709551615.
				return checked((ulong)buffer.Integer);
			}
			else
			{
				return checked((ulong)buffer.Real);
			}
		}

		public static int DeserializeInt(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, IntType);

			DesiredTypeMatchToValueTypeCheck(IntType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				// An Integer of 3000000000 exceeds int.MaxValue and throws. A Real is truncated
				// before the range check, so 2.7 gives 2.
				return checked((int)buffer.Integer);
			}
			else
			{
				return checked((int)buffer.Real);
			}
		}

		public static uint DeserializeUInt(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, UIntType);

			DesiredTypeMatchToValueTypeCheck(UIntType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				// Accepts 0 to 4294967295; any negative Integer throws.
				return checked((uint)buffer.Integer);
			}
			else
			{
				return checked((uint)buffer.Real);
			}
		}

		public static short DeserializeShort(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, ShortType);

			DesiredTypeMatchToValueTypeCheck(ShortType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				// Accepts -32768 to 32767; 40000 throws OverflowException.
				return checked((short)buffer.Integer);
			}
			else
			{
				return checked((short)buffer.Real);
			}
		}

		public static ushort DeserializeUShort(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, UShortType);

			DesiredTypeMatchToValueTypeCheck(UShortType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				return checked((ushort)buffer.Integer);
			}
			else
			{
				return checked((ushort)buffer.Real);
			}
		}

		public static byte DeserializeByte(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, ByteType);

			DesiredTypeMatchToValueTypeCheck(ByteType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				// Accepts 0 to 255: 255 passes, while 256 or -1 throws OverflowException.
				return checked((byte)buffer.Integer);
			}
			else
			{
				return checked((byte)buffer.Real);
			}
		}

		public static sbyte DeserializeSByte(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, SByteType);

			DesiredTypeMatchToValueTypeCheck(SByteType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			if (buffer.ValueType == BufferValueType.Integer)
			{
				// Accepts -128 to 127; 128 throws.
				return checked((sbyte)buffer.Integer);
			}
			else
			{
				return checked((sbyte)buffer.Real);
			}
		}

		public static bool DeserializeBool(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, BoolType);

			DesiredTypeMatchToValueTypeCheck(BoolType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			// Reached only when the buffer type is Boolean, since the match check requires it;
			// numbers such as 0 or 1 are rejected earlier.
			return buffer.Boolean;
		}

		public static string DeserializeString(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, StringType);

			DesiredTypeMatchToValueTypeCheck(StringType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			// The match check admits String and Null, and Null maps to a null string.
			if (buffer.ValueType == BufferValueType.String)
			{
				return buffer.String;
			}
			else
			{
				return null;
			}
		}

		public static char DeserializeChar(IStreamParser streamParser)
		{
			CheckLastValueResult(streamParser, CharType);

			DesiredTypeMatchToValueTypeCheck(CharType, streamParser.GetBuffer().ValueType);

			var buffer = streamParser.GetBuffer();
			// The match check admits only Integer for char. The value must fit a UTF-16 code unit,
			// 0 to 65535, so 65 gives 'A' and 70000 throws.
			if (buffer.ValueType == BufferValueType.Integer)
			{
				return checked((char)(buffer.Integer));
			}
			else
			{
				return (char)checked((ushort)(buffer.Real));
			}
		}
		#endregion

		#region PutValue
		/// <summary>
		/// Each overload loads the composer's current buffer and then calls AddValue to emit it, so
		/// the composer must already hold a buffer. The int is widened to long, so ints and longs
		/// reach the buffer in the same form.
		/// </summary>
		public static void PutValue(IStreamComposer streamComposer, int value)
		{
			var buffer = streamComposer.GetBuffer();
			buffer.SetValue((long)value);

			streamComposer.AddValue();
		}

		public static void PutValue(IStreamComposer streamComposer, bool value)
		{
			var buffer = streamComposer.GetBuffer();
			buffer.SetValue(value);

			streamComposer.AddValue();
		}

		public static void PutValue(IStreamComposer streamComposer, string value)
		{
			var buffer = streamComposer.GetBuffer();
			buffer.SetValue(value);

			streamComposer.AddValue();
		}

		public static void PutValue(IStreamComposer streamComposer, char value)
		{
			var buffer = streamComposer.GetBuffer();
			buffer.SetValue(value);

			streamComposer.AddValue();
		}

		public static void PutValue(IStreamComposer streamComposer, double value)
		{
			var buffer = streamComposer.GetBuffer();
			buffer.SetValue(value);

			streamComposer.AddValue();
		}

		/// <summary>
		/// Widened to double before storing, so 0.1f is stored as 0.100000001490116..., the float's
		/// exact value, not 0.1.
		/// </summary>
		public static void PutValue(IStreamComposer streamComposer, float value)
		{
			var buffer = streamComposer.GetBuffer();
			buffer.SetValue((double)value);

			streamComposer.AddValue();
		}

		public static void PutValue(IStreamComposer streamComposer, long value)
		{
			var buffer = streamComposer.GetBuffer();
			buffer.SetValue(value);

			streamComposer.AddValue();
		}
		#endregion

		#region Utils

		/// <summary>
		/// Any result except NextValue, including Undefined, Error or a container start, is refused
		/// before the buffer is read.
		/// </summary>
		private static void CheckLastValueResult(IStreamParser streamParser, Type type)
		{
			var lastValueResult = streamParser.GetLastValueResult();
			if (lastValueResult != ParseValueResult.NextValue)
			{
				throw new Exception(string.Format("DeserializeValue<{0}>: Unexpected lastValueResult: {1}", type, lastValueResult));
			}
		}

		private static void DeserializeValueLog(Type type, IStreamParser streamParser, object result)
		{
            Logs.AddFormat("DeserializeValue<{0}>() => {1}  {2}", type, result, streamParser.GetBuffer());
		}
        
		/// <summary>
		/// Check if desiredType is have right type of jsonValue
		/// </summary>
		private static void DesiredTypeMatchToValueTypeCheck(Type desiredType, BufferValueType bufferValueType)
		{
			if (!IsDesiredTypeMatchToValueType(desiredType, bufferValueType))
			{
				throw new Exception(string.Format("GetValueAs<{0}>: Type mismatch: desiredType={0} and buffer.ValueType={1}", desiredType, bufferValueType));
			}
		}

		/// <summary>
		/// Try to convert BufferValue to right type. Work with next types: float, double, int, uint, long, ulong, short, ushort, byte, sbyte, char, string
		/// </summary>
		public static T GetValueAs<T>(Buffer buffer)
		{
			Type type = typeof(T);

			// Null is accepted only for reference types such as string; value types, including
			// Nullable<T>, throw.
			if (buffer.ValueType == BufferValueType.Null)
			{
				if (type.IsClass)
				{
					return default(T);
				}
				else
				{
					throw new Exception(string.Format("GetValueAs<{0}>: Desired type isn't class whereas buffer value is null", type));
				}
			}

			if (!IsDesiredTypeMatchToValueType(type, buffer.ValueType))
			{
				throw new Exception(string.Format("GetValueAs<{0}>: Type mismatch: desiredType={0} and buffer.ValueType={1}", type, buffer.ValueType));
			}

			// decimal and object pass the numeric match check but have no conversion branch, so
			// they are refused here.
			if (!IsHandledPrimitiveValueType(type))
			{
				throw new Exception(string.Format("GetValueAs<{0}>: Unhandled desiredType={0}", type));
			}

			if (type == FloatType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToSingle(buffer.Integer) : (T)(object)Convert.ToSingle(buffer.Real);
			}
			else if (type == DoubleType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToDouble(buffer.Integer) : (T)(object)buffer.Real;
			}
			else if (type == IntType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToInt32(buffer.Integer) : (T)(object)Convert.ToInt32(buffer.Real);
			}
			else if (type == UIntType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToUInt32(buffer.Integer) : (T)(object)Convert.ToUInt32(buffer.Real);
			}
			else if (type == LongType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)buffer.Integer : (T)(object)Convert.ToInt64(buffer.Real);
			}
			else if (type == ULongType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToUInt64(buffer.Integer) : (T)(object)Convert.ToUInt64(buffer.Real);
			}
			else if (type == ShortType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToInt16(buffer.Integer) : (T)(object)Convert.ToInt16(buffer.Real);
			}
			else if (type == UShortType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToUInt16(buffer.Integer) : (T)(object)Convert.ToUInt16(buffer.Real);
			}
			else if (type == ByteType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToByte(buffer.Integer) : (T)(object)Convert.ToByte(buffer.Real);
			}
			else if (type == SByteType)
			{
				return buffer.ValueType == BufferValueType.Integer ? (T)(object)Convert.ToSByte(buffer.Integer) : (T)(object)Convert.ToSByte(buffer.Real);
			}
			else if (type == BoolType)
			{
				return (T)(object)buffer.Boolean;
			}
			else if (type == CharType)
			{
				// The match check allows only Integer for char, so only the Integer field is read;
				// Convert.ToChar throws for values outside 0 to 65535.
				return (T)(object)Convert.ToChar(buffer.Integer);
			}
			else
			{
				// string takes this branch: its match check admitted String, and a Null value
				// returned earlier.
				return (T)(object)buffer.String;
			}
		}

		/// <summary>
		/// Only decimal and object are refused; every other type counts as handled.
		/// </summary>
		private static bool IsHandledPrimitiveValueType(Type desiredType)
		{
			if (desiredType == DecimalType || desiredType == ObjectType)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Member keys arrive through buffer.key as text. A string key is returned as it is, an int
		/// key is parsed ('42' gives 42, while '4x' throws), and any other key type throws.
		/// </summary>
		private static T GeKeyAs<T>(Buffer buffer)
		{
			if (!buffer.IdIsKey)
			{
				throw new Exception(string.Format("GeKeyAs<{0}>() key is empty or null", typeof(T)));
			}

			string bufferKey = buffer.key.ToString();

			Type type = typeof(T);
			if (bufferKey != null && type != StringType)
			{
				if (type == IntType)
				{
					int keyValue;
					if (!int.TryParse(bufferKey, out keyValue))
					{
						throw new Exception(string.Format("GeKeyAs<{0}>() Unexpected value '{1}' at deserialization to <int>", typeof(T), bufferKey));
					}

					return (T)(object)keyValue;
				}
				else
				{
					throw new Exception(string.Format("GeKeyAs<{0}>() Unhandled type: {0}", typeof(T)));
				}
			}
			else
			{
				return (T)(object)bufferKey;
			}
		}

		/// <summary>
		/// Acceptance table: string takes String or Null, bool takes Boolean, char takes Integer,
		/// and every other type is treated as numeric and takes Integer or Real. Undefined never
		/// matches.
		/// </summary>
		private static bool IsDesiredTypeMatchToValueType(Type desiredType, BufferValueType valueType)
		{
			if (valueType == BufferValueType.Undefined)
			{
				return false;
			}

			if (desiredType == StringType)
			{
				if (valueType != BufferValueType.String && valueType != BufferValueType.Null)
				{
					return false;
				}
			}
			else if (desiredType == BoolType)
			{
				if (valueType != BufferValueType.Boolean)
				{
					return false;
				}
			}
			else if (desiredType == CharType)
			{
				if (valueType != BufferValueType.Integer)
				{
					return false;
				}
			}
			else  // all numeric types
			{
				if (valueType != BufferValueType.Integer && valueType != BufferValueType.Real)
				{
					return false;
				}
			}

			return true;
		}

		private static string GetMethodName(bool isUpdate)
		{
			return isUpdate ? "UpdateContainer" : "DeserializeContainer";
		}

		/// <summary>
		/// Activator.CreateInstance on a value type returns its zeroed value boxed, for example 0
		/// for int.
		/// </summary>
		private static object GetDefault(Type type)
		{
			if (type.IsValueType)
			{
				return Activator.CreateInstance(type);
			}

			return null;
		}
		#endregion
	}
}
