/*
 * Impact guarded by a condition: the wrapped impact runs only when the condition is true, and a
 * false condition reports failure without touching context.Error.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class ConditionalImpact: JsImpact
    {
        private JsCondition _conditionMethod;
        private JsImpact _impact;
        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            bool result;
            if (_conditionMethod.Invoke(context))
            {
                result = _impact.Invoke(context);
            }
            else
            {
                // Callers cannot tell a skipped impact from a failed one, because both return
                // false.
                result = false;
            }
            return result;
            
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // Arguments are positional: condition first, then the impact to run.
            _conditionMethod =JsCondition.ToCondition(parser(args.ListValue[0]));
            _impact = JsImpact.ToImpact(parser(args.ListValue[1]));
        }
    }
}
