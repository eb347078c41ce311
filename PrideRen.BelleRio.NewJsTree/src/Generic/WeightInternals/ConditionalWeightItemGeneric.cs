using System;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Generic.WeightInternals;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Generic.WeightInternals
{
    public class ConditionalWeightItemGeneric : BaseWeightItemGeneric
    {
        /// <summary>
        /// Gate that decides whether the item takes part in the draw at all.
        /// </summary>
        private JsCondition _condition;

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // Arguments are positional: condition, then weight, then result method.
            _condition = JsCondition.ToCondition(parser(args.ListValue[0]));
            _weightMethod = JsValue.ToValue(parser(args.ListValue[1]));
            _resultMethod = parser(args.ListValue[2]);
        }

        internal override double GetWeight(IContext context)
        {
            double result;
            // A false condition returns NOT_VALID so WeightGeneric skips the item, and the weight
            // is not evaluated; a true condition with weight zero makes this item the fallback.
            if (_condition.Invoke(context))
            {
                result = _weightMethod.Invoke(context);
            }
            else
            {
                result = WeightGeneric.NOT_VALID;
            }
            return result;
        }
    }
}
