/*
 * Stands in for a tree that failed to build; parsing, typed invocation and blind invocation all
 * throw a new Exception whose InnerException is the stored build error.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Service
{
    /// <summary>
    /// is placed in tree in case there was an error during tree parsing
    /// throws when invoked
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class BrokenMethod<T> : JsMethod<T>
    {
        /// <summary>
        /// Null unless SetException was called; then the thrown exception has no inner exception.
        /// </summary>
        private Exception _reasonException;

        public BrokenMethod()
        {
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            ThrowException();
        }


        public override T Invoke(IContext context)
        {
            ThrowException();
            return default(T);
        }

        public override object BlindInvoke(IContext context)
        {
            ThrowException();
            return default(T);
        }

        public void SetException(Exception exception)
        {
            _reasonException = exception;
        }

        private void ThrowException()
        {
            // Each call throws a fresh exception, so the original error keeps its own stack trace
            // as the inner one.
            throw new Exception("This JsMethod is broken due there was an error during creating tree for it", _reasonException);
        }
    }
}
