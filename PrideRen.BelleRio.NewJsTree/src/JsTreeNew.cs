/*
 * Builds executable trees from config nodes: each node names a method code, the registry creates
 * the matching JsMethod, and that method parses its own arguments by calling back into the same
 * deserializer for nested nodes. A registry and a randomizer must be set first; any error while
 * building is logged and replaced by a BrokenMethod that throws when used.
 */
using System;
using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
    /// <summary>
	/// Accepts json jsTree and construct IJsMethod
	/// </summary>
	public class JsTreeNew
    {
        private JsRegistry _registry;

        public void SetRegistry(JsRegistry registry)
        {
            _registry = registry;
        }
        /// <summary>
        /// Sets the static JsRandom generator, which is shared by every tree and every other
        /// JsRandom caller.
        /// </summary>
        public void SetRandomizer(Random randomizer)
        {
            JsRandom.SetRandomizer(randomizer);
        }

        /// <summary>
        /// construct JsMethod automatons
        /// </summary>
        /// <typeparam name="T"> return value of JsTree</typeparam>
        /// <param name="treeInfo">json which describes JsTree</param>
        public JsMethod<T> CreateTree<T>(TreeNode treeInfo)
        {
            // Checked outside the try, so missing setup throws to the caller instead of producing
            // a BrokenMethod.
            AssertInitialState();
            try
            {
                // A tree whose root returns another type fails this cast, and that failure is also
                // turned into a BrokenMethod.
                return (JsMethod<T>)DeserializeJsTreeMethod(treeInfo);
            }
            catch (Exception e)
            {
                Logs.Add("Exception raised during tree creation", e.ToString(), LoggerLevel.ERROR);
                var brokenMethod = new BrokenMethod<T>();
                brokenMethod.SetException(e);
                return brokenMethod;
            }
        }

        public JsMethod CreateBlindTree(TreeNode treeInfo)
        {
            AssertInitialState();
            try
            {
                return DeserializeJsTreeMethod(treeInfo);
            }
            catch (Exception e)
            {
                Logs.Add("Exception raised during tree creation", e.ToString(), LoggerLevel.ERROR);
                var brokenMethod = new BrokenMethod<object>();
                brokenMethod.SetException(e);
                return brokenMethod;
            }
        }

        private JsMethod DeserializeJsTreeMethod(TreeNode node)
        {
            // A null node, or one that is not a dictionary, is treated the same as a missing
            // method name.
            Dictionary<string, TreeNode> hash = node?.DictionaryValue;
            if (hash == null || !hash.ContainsKey(JsTreeConstants.MethodNameKey))
                throw new MalformedJsTree($"JsTree node missed {JsTreeConstants.MethodNameKey} field. This field is mandatory");

            string func = hash[JsTreeConstants.MethodNameKey].StringValue;

            JsMethod jsMethod = _registry.GetMethodByCode(func);

            // The arguments entry is optional; without it ParseArguments is not called and the
            // method's fields stay unset.
            if (hash.ContainsKey(JsTreeConstants.ArgumentsKey))
            {
                TreeNode argsArray = hash[JsTreeConstants.ArgumentsKey];
                // Passing this method as the parser lets each node deserialize its children
                // recursively, depth first.
                jsMethod.ParseArguments(argsArray, DeserializeJsTreeMethod);
            }

            return jsMethod;
        }

        private void AssertInitialState()
        {
            if (_registry == null)
                throw new NotEnoughDataException("You should provide JsTree with JsRegistry before you will be able to create trees");

            if (!JsRandom.HasRandomizer)
                throw new NotEnoughDataException("You should provide JsTree with Random generator before you can use it");
        }

    }
}
