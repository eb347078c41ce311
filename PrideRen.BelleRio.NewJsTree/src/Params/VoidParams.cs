/*
 * Params node that ignores arguments and returns a new empty, non-null result, so every getter on
 * it returns its default value.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Params
{
    internal class VoidParams : JsParams
    {
        public VoidParams()
        {
        }

        #region jsTreeCode

        public override JsParamsResult Invoke(IContext context)
        {
            return new JsParamsResult();
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
        }
        #endregion
    }
}
