/*
 * Finds the generated SerializationProvider type by its full name and forces its static
 * constructor to run. It looks first in the assembly set through SetSerializationProviderAssembly
 * and otherwise scans every assembly loaded in the current AppDomain. Init reports whether the
 * type was found.
 */
namespace PrideRen.StreamSerialization
{
	using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using DebugTools;

    public class StreamSerializationModule : IModule
    {
        private const string SerializationProviderTypeName = "PrideRen.StreamSerialization.Codegen.SerializationProvider";

        private Assembly _serializationProviderAssembly;

        public StreamSerializationModule()
        {
        }

        public bool Init()
        {
            Type serializationProviderType = null;

            if (_serializationProviderAssembly != null)
            {
                serializationProviderType = _serializationProviderAssembly.GetType(SerializationProviderTypeName);
            }

            if (serializationProviderType == null)
            {
                Logs.AddFormat("Type <SerializationProvider> not found through assembly={0}. Slow search through all assemblies...", LoggerLevel.WARNING, _serializationProviderAssembly == null ? "null" : _serializationProviderAssembly.FullName);
                var assembies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0, len = assembies.Length; i < len; i++)
                {
                    // The first assembly that defines the name wins, and the scan stops there.
                    serializationProviderType = assembies[i].GetType(SerializationProviderTypeName);
                    if (serializationProviderType != null)
                    {
                        break;
                    }
                }
            }

            if (serializationProviderType != null)
            {
                // RunClassConstructor runs a static constructor at most once per type, so calling
                // Init again does not run it again.
                RuntimeHelpers.RunClassConstructor(serializationProviderType.TypeHandle);
                return true;
            }

			return false;
        }

        public void Dispose()
        {
            _serializationProviderAssembly = null;
        }

        public void SetSerializationProviderAssembly(Assembly serializationProviderAssembly)
        {
            // When IsNull reports the argument as null, the previously stored assembly is kept.
            if (serializationProviderAssembly.IsNull("serializationProviderAssembly", GetType()))
            {
                return;
            }

            _serializationProviderAssembly = serializationProviderAssembly;
        }
    }
}
