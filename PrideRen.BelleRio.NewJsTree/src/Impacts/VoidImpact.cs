/*
 * An impact that does nothing except capture the log through the base call and report success; it
 * takes no arguments.
 */
using PrideRen.StreamSerialization.TreeNodeContainer;
using System;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    public class VoidImpact : JsImpact
    {
        #region code for JsTree

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            return true;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
        }
        #endregion always returns true
    }
}
