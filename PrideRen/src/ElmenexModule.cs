using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using PrideRen.DebugTools;

namespace PrideRen {
	/// <summary>
	/// Holds at most one module per concrete runtime type; a module is stored only after its Init
	/// returns true.
	/// </summary>
	public static class ElmenexModule {

		static Type selfType = typeof (ElmenexModule);
		static Dictionary<Type, IModule> registeredModules = new Dictionary<Type, IModule>();

		/// <summary>
		/// Register the specified module.
		/// </summary>
		/// <param name="module">Module.</param>
		public static bool Register(IModule module) {
			// A null module is reported through IsNull and rejected without throwing.
			if (module.IsNull<IModule>("module", selfType)) { return false; }
			Type moduleType = module.GetType ();
			if (registeredModules.ContainsKey (moduleType)) {
				Logs.AddFormat ("Module of type <{0}> is already registered", LoggerLevel.ERROR, moduleType);
				return false;
			}

			// When Init fails the module is not stored and is not disposed here; the caller keeps
			// ownership.
			if (module.Init ()) {
				registeredModules.Add (moduleType, module);
			} else {
				Logs.AddFormat ("Module of type <{0}> isn't registered properly", LoggerLevel.ERROR, moduleType);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Determines whether this instance is registered module by type the specified moduleType.
		/// </summary>
		/// <returns><c>true</c> if this instance is registered module by type the specified moduleType; otherwise, <c>false</c>.</returns>
		/// <param name="moduleType">Module type.</param>
		public static bool IsRegisteredModuleByType(Type moduleType) {
			return registeredModules.ContainsKey (moduleType);
		}

		/// <summary>
		/// Determines whether this instance is registered module of type <T>.
		/// </summary>
		/// <returns><c>true</c> if this instance is registered module of type <T>; otherwise, <c>false</c>.</returns>
		public static bool IsRegistered<T>() {
			IModule value;
			return registeredModules.TryGetValue (typeof(T), out value);
		}

		/// <summary>
		/// Get registered module of type <T>. Or null, if not preset.
		/// </summary>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static T Get<T>() where T : IModule {
			Type moduleType = typeof (T);
			IModule value;
			if (registeredModules.TryGetValue (moduleType, out value)) {
				return (T)value;
			}
			Logs.AddFormat ("Module of type <{0}> doesn't exist", LoggerLevel.ERROR, moduleType);
			return default (T);
		}

		/// <summary>
		/// Dispose the specified module.
		/// </summary>
		/// <param name="moduleToDispose">Module to dispose.</param>
		public static void Dispose(IModule moduleToDispose) {
			if (moduleToDispose.IsNull<IModule>("moduleToDispose", selfType)) {
				return;
			}
			Type moduleType = moduleToDispose.GetType ();
			IModule checkedModule;
			// Try get by type
			if (!registeredModules.TryGetValue (moduleType, out checkedModule)) {
				return;
			}
			// Check is correct
			if (moduleToDispose!=checkedModule) {
				return;
			}
			// The entry is removed before Dispose so the registry no longer hands out the module
			// while it is being torn down.
			registeredModules.Remove (moduleType);
			checkedModule.Dispose ();
		}

		/// <summary>
		/// Dispose the module of type <T>.
		/// </summary>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static void Dispose<T>() {
			Type moduleType = typeof (T);
			IModule checkedModule;
			// Try get by type
			if (!registeredModules.TryGetValue (moduleType, out checkedModule)) {
				return;
			}

			registeredModules.Remove (moduleType);
			checkedModule.Dispose ();
		}

		/// <summary>
		/// Disposes all active modules.
		/// </summary>
		public static void DisposeAll() {
			// Modules are disposed while the dictionary is enumerated, so a module's Dispose must
			// not register or dispose modules, or the enumeration throws.
			foreach (KeyValuePair<Type,IModule> item in registeredModules) {
				if (item.Value!=null) {
					item.Value.Dispose ();
				}
			}
			// A fresh dictionary replaces the old one, which also drops null entries.
			registeredModules = new Dictionary<Type, IModule> ();
		}
	}

}
