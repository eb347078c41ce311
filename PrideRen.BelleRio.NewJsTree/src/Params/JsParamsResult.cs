/*
 * Holds named parameter values produced by params nodes and reads them back with typed getters
 * that fall back to a default. Values may be raw config TreeNodes, JsMethods or other objects; the
 * numeric getters unpack TreeNodes through JsMath.
 */
using System;
using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Params
{
    public class JsParamsResult
    {
        /// <summary>
        /// Stays null until an Add call, so an empty result and a never-filled one behave the same
        /// for every getter.
        /// </summary>
        internal Dictionary<string, object> internalParams = null;

        internal void Add(string key, object value)
        {
            if (internalParams == null)
                internalParams = new Dictionary<string, object>();

            // Dictionary.Add throws ArgumentException when the key is already present.
            internalParams.Add(key, value);
        }

        internal void Add(JsParamsResult donorParamsResult)
        {
            if (internalParams == null)
                internalParams = new Dictionary<string, object>();

            if (donorParamsResult.internalParams == null)
                return;

            foreach (var donorParam in donorParamsResult.internalParams)
            {
                // The indexer overwrites, so a donor key replaces an existing value; donor {a:2}
                // merged into {a:1} leaves a = 2.
                internalParams[donorParam.Key] = donorParam.Value;
            }
        }

        public bool HasParam(string key) => internalParams != null && internalParams.ContainsKey(key);

        public double GetDouble(string key, double defaultValue = 0)
        {
            if (internalParams == null)
                return defaultValue;

            // A stored null counts as missing, so GetDouble("x", 5) returns 5 when x was set to
            // null.
            return internalParams.ContainsKey(key) && internalParams[key] != null ? JsMath.Double(internalParams[key]) : defaultValue;
        }

        public int GetInt(string key, int defaultValue = 0)
        {
            if (internalParams == null)
                return defaultValue;

            return internalParams.ContainsKey(key) && internalParams[key] != null ? JsMath.Int(internalParams[key]) : defaultValue;
        }

        public string GetString(string key, string defaultValue = null)
        {
            if (internalParams == null)
                return defaultValue;

            // Non-string values, including raw TreeNodes, are turned into text by their ToString.
            return internalParams.ContainsKey(key) && internalParams[key] != null ? internalParams[key].ToString() : defaultValue;
        }


        public bool GetBool(string key, bool defaultValue = false)
        {
            if (internalParams == null)
                return defaultValue;

            // params.add stores raw values as TreeNodes; other values must be a bool or null, and a
            // number throws InvalidCastException.
            if (internalParams.ContainsKey(key) && internalParams[key] is TreeNode node)
                return node.BoolValue;
            return internalParams.ContainsKey(key) ? ((bool?)internalParams[key] ?? defaultValue) : defaultValue;
        }

        public object GetObject(string key, object defaultValue = null)
        {
            if (internalParams == null)
                return defaultValue;

            return internalParams.ContainsKey(key) ? (internalParams[key] ?? defaultValue) : defaultValue;
        }

        public JsMethod GetJsMethod(string key, JsMethod defaultValue = null)
        {
            if (internalParams == null)
                return defaultValue;

            if (!internalParams.ContainsKey(key))
                return defaultValue;

            // The stored value must be a JsMethod or null; a raw TreeNode stored by AddParams
            // makes this cast throw InvalidCastException.
            var value = (JsMethod)internalParams[key];
            return value ?? defaultValue;
        }

        public T GetJsMethodAs<T>(string key,Func<JsMethod,T> converter, JsMethod defaultValue = null) where T: JsMethod
        {
            JsMethod method = GetJsMethod(key, defaultValue);
            // The converter runs only on a non-null method, for example JsImpact.ToImpact to get
            // an impact.
            return method == null ? null : converter(method);
        }
    }
}
