using System;
using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree.Exceptions;

namespace PrideRen.BelleRio.NewJsTree
{
    /// <summary>
    /// Process initial json and construct tree of JsMethod's
    /// </summary>
    public class JsRegistry
    {
        /// <summary>
        /// Each code maps to a factory, so every lookup returns a new node instance.
        /// </summary>
        private readonly Dictionary<string, Func<JsMethod>> _methodFactoriesByCode = new Dictionary<string, Func<JsMethod>>();

        /// <summary>
        /// associates JsMethod factory with code in config 
        /// </summary>
        public void RegisterMethodForCode(string code, Func<JsMethod> methodFactory)
        {
            // Registering the same code twice throws, because Dictionary.Add rejects duplicate
            // keys.
            _methodFactoriesByCode.Add(code, methodFactory);
        }

        /// <summary>
        /// returns JsMethod or null if function cannot be found
        /// </summary>
        public JsMethod GetMethodByCode(string code)
        {
            // An unknown code returns null after logging, and the caller then fails when it tries
            // to parse arguments on it.
            if (_methodFactoriesByCode.TryGetValue(code, out var func))
                return func();

            Logs.Add($"JsTree there is no handler for {code} JsTree func", Environment.StackTrace, LoggerLevel.ERROR);
            return null;
        }
    }
}
