/*
 * Fallback item for WeightGeneric: its weight is always zero, which makes it the choice when no
 * positive weight exists; its only argument is the result method.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Generic.WeightInternals;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Generic.WeightInternals
{
    public class DefaultWeightItemGeneric: BaseWeightItemGeneric
    {

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _resultMethod = parser(args.ListValue[0]);
        }

        internal override double GetWeight(IContext context)
        {
            return 0;
        }
    }
}
