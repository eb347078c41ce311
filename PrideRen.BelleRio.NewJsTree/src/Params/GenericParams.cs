/*
 * Adapts any JsMethod to JsParams by invoking it blindly and casting its result to JsParamsResult,
 * which throws InvalidCastException for other result types.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Params
{
    internal class GenericParams : JsParams
    {
        private JsMethod _genericMethod;

        public GenericParams(JsMethod jsMethod)
        {
            _genericMethod = jsMethod;
        }

        public override JsParamsResult Invoke(IContext context) => (JsParamsResult)_genericMethod.BlindInvoke(context);

        /// <summary>
        /// Arguments belong to the wrapped method; the adapter itself cannot be configured.
        /// </summary>
        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            throw new NotSupportedException();
        }
    }
}
