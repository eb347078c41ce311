/*
 * Repeats one impact until it returns false, capped at 100000 iterations; the result reflects
 * whether context.Error is empty rather than what the last impact returned.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class WhileImpact : JsImpact
    {
        private JsImpact _impact;
        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            int counter = 100000;
            // Example: if the impact fails on its first call, counter is 99999 at the break, so no
            // exception is thrown.
            while (counter-- > 0)
            {
                if (!_impact.Invoke(context))
                    break;
            }
            // A negative value here means the cap ran out before the impact returned false.
            if (counter < 0)
                throw new InfiniteWhileLoopException();
            return string.IsNullOrEmpty(context.Error);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _impact = JsImpact.ToImpact(parser(args.ListValue[0]));
        }
    }
}
