/*
 * Routes (de)serialization to a per-type IStreamSerializer. Each entry point looks up the
 * serializer by exact type in a Type-to-serializer table and hands it the parser or composer. Each
 * thread builds its own table on first use by calling the SetSerializedTypes factory, which must
 * be assigned before the first call.
 */
namespace PrideRen.StreamSerialization
{
    using System;
    using System.Collections.Generic;
    using DebugTools;
    using Unity.IL2CPP.CompilerServices;

    /// <summary>
    /// Сontent (de)serializer.
    /// </summary>

    [Il2CppSetOption(Option.NullChecks, false)]
    [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
    public static class Serialization
    {
        /// <summary>
        /// ThreadStatic, so each thread fills its own table on its first lookup and later lookups
        /// need no locking.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<Type, IStreamSerializer> _classesWithSerializers;
        public static Func<Dictionary<Type, IStreamSerializer>> SetSerializedTypes;

        public static T Deserialize<T>(IStreamParser streamParser)
        {
            IStreamSerializer streamSerializer = GetStreamSerializer(typeof(T));
            return (T)streamSerializer.Deserialize(streamParser);
        }

        /// <summary>
        /// The value is boxed so a struct can be updated through the object-based serializer and
        /// then copied back into the caller's variable.
        /// </summary>
        public static void Update<T>(IStreamParser streamParser, ref T updatableData)
        {
            IStreamSerializer streamSerializer = GetStreamSerializer(typeof(T));
            object updatableObject = updatableData;
            streamSerializer.Update(streamParser, ref updatableObject);
            updatableData = (T)updatableObject;
        }

        /// <summary>
        /// Looks up the object's own type, so a command passed as its base type finds its serializer.
        /// </summary>
        public static void Serialize<T>(IStreamComposer streamComposer, T serializableData)
        {
            // A null value has no runtime type, so the declared T is used instead.
            IStreamSerializer streamSerializer = GetStreamSerializer(serializableData != null ? serializableData.GetType() : typeof(T));
            streamSerializer.Serialize(streamComposer, serializableData);
        }

        public static object Deserialize(IStreamParser streamParser, Type type)
        {
            IStreamSerializer streamSerializer = GetStreamSerializer(type);
            return streamSerializer.Deserialize(streamParser);
        }

        /// <summary>
        /// updatableData must be non-null, since its runtime type selects the serializer; the
        /// serializer receives it by ref and can replace it.
        /// </summary>
        public static void Update(IStreamParser streamParser, ref object updatableData)
        {
            IStreamSerializer streamSerializer = GetStreamSerializer(updatableData.GetType());
            streamSerializer.Update(streamParser, ref updatableData);
        }

        public static void Serialize(IStreamComposer streamComposer, object serializableData)
        {
            IStreamSerializer streamSerializer = GetStreamSerializer(serializableData.GetType());
            streamSerializer.Serialize(streamComposer, serializableData);
        }

        public static void LogDebugInfo(string title = "")
        {
            Logs.AddFormat("LogDebugInfo({0}): SetSerializedTypes.IsNull{1}, classesWithSerializers={2}", title, (SetSerializedTypes == null).AsSign(), _classesWithSerializers);
        }

        private static IStreamSerializer GetStreamSerializer(Type type)
        {
            if (_classesWithSerializers == null)
            {
                if (SetSerializedTypes == null)
                {
                    throw new Exception(string.Format("GetStreamSerializer({0}): SetSerializedTypes is null. {1}", "It must be setted before de/serialization, by generated SerializationProvider", type.TypeToString()));
                }

                // The lock makes threads that fill their tables at the same time call the factory
                // one at a time.
                lock (SetSerializedTypes)
                {
                    _classesWithSerializers = SetSerializedTypes();
                    if (_classesWithSerializers == null || _classesWithSerializers.Count < 1)
                    {
                        throw new Exception(string.Format("GetStreamSerializer({0}): _classesWithSerializers is null or empty. {1}", "It must be setted before de/serialization, by generated SerializationProvider", type.TypeToString()));
                    }
                }
            }

            IStreamSerializer serializer;
            // Lookup is by exact type: a derived type without its own entry throws here instead of
            // falling back to a base type's serializer.
            if (!_classesWithSerializers.TryGetValue(type, out serializer))
            {
                throw new Exception(string.Format("GetStreamSerializer({0}): matched IStreamSerializer not found", type.TypeToString()));
            }

            return serializer;
        }
    }
}
