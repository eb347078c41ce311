/*
 * Defines the base for every tree node: ParseArguments builds children from config, a typed Invoke
 * evaluates the node, and BlindInvoke exposes the result as object for callers that do not know
 * the type.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
    /// <summary>
    /// all JsTree functions inherit this class
    /// </summary>
    public abstract class JsMethod<T> : JsMethod
    {
        /// <summary>
        /// invoke this JsTree node in specified context
        /// </summary>
        public abstract T Invoke(IContext context);

        protected JsMethod()
        {
        }

        public override object BlindInvoke(IContext context)
        {
            return Invoke(context);
        }
    }

    public abstract class JsMethod
    {
        public abstract void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser);

        public abstract object BlindInvoke(IContext context);

        protected JsMethod()
        {
        }

        /// <summary>
        /// Returns null for null input and the method itself when it already is a T; otherwise
        /// wrapType is constructed with the method as its only constructor argument, so it needs
        /// such a constructor.
        /// </summary>
        protected static T Cast<T>(JsMethod method, Type wrapType) where T : class
        {
            if (method == null)
                return null;

            var result = method as T;
            if (result == null)
            {
                result = (T)Activator.CreateInstance(wrapType, method);
            }

            return result;
        }
    }
}
