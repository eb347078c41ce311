/*
 * Condition that succeeds at random with a fixed probability, which is read once at parse time.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    class RandomCondition : JsCondition
    {
        private double _probability;

        public override bool Invoke(IContext context)
        {
            return JsRandom.RollChance(_probability);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // The argument is a percentage: 25 becomes 0.25 before being passed to
            // JsRandom.RollChance.
            _probability = args.ListValue[0].DoubleValue / 100;
        }
    }
}
