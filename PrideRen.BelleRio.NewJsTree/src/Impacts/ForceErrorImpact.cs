/*
 * Impact that fails on every call: it writes its string argument into context.Error, replacing any
 * previous error, and returns false.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class ForceErrorImpact: JsImpact
    {
        private string _error;

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            context.Error = _error;
            return false;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // The message is read as a plain string from the first argument.
            _error = args.ListValue[0].StringValue;
        }
    }
}
