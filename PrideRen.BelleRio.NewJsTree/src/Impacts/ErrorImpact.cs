/*
 * Runs one impact and, if it fails, records a fixed message in context.Error; the inner result is
 * returned unchanged.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class ErrorImpact: JsImpact
    {
        private JsImpact _impact;
        private string _error;

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            bool result = _impact.Invoke(context);
            if (!result)
            {
                // Only a failure writes the error, so a success keeps any message set earlier.
                context.Error = _error;
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _impact = JsImpact.ToImpact(parser(args.ListValue[0]));
            _error = args.ListValue[1].StringValue;
        }
    }
}
