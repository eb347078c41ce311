/*
 * Runs one impact and then clears context.Error, reporting success whatever the inner impact
 * returned or wrote.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class NoErrorImpact: JsImpact
    {
        private JsImpact _impact;

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            _impact.Invoke(context);
            // Clearing happens after the call, so errors set before this impact are erased too.
            context.Error = null;
            return true;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _impact = JsImpact.ToImpact(parser(args.ListValue[0]));
        }
    }
}
