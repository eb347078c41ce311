/*
 * Unconditional weighted item whose weight comes from evaluating a JsValue on each call; its
 * arguments are the weight followed by the result method.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Generic.WeightInternals;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Generic.WeightInternals
{
    public class WeightItemGeneric: BaseWeightItemGeneric
    {

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _weightMethod = JsValue.ToValue(parser(args.ListValue[0]));
            _resultMethod = parser(args.ListValue[1]);
        }

        internal override double GetWeight(IContext context)
        {
            // A result of zero makes the item a fallback rather than a candidate in
            // WeightGeneric's draw.
            return _weightMethod.Invoke(context);
        }
    }
}
