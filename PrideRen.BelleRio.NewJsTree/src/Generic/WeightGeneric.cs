/*
 * Picks one item at random from a list of weighted items and returns that item's result. Each call
 * asks every item for its current weight: NOT_VALID excludes the item, zero marks it as the
 * fallback, and positive weights enter a draw where each item's chance is proportional to its
 * weight.
 */
using System;
using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Context;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Generic.WeightInternals;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Generic
{
    public class WeightGeneric : JsGeneric
    {
        /// <summary>
        /// Sentinel weight meaning the item is excluded for this call; ConditionalWeightItemGeneric
        /// returns it when its condition is false.
        /// </summary>
        public const double NOT_VALID = double.NegativeInfinity;

        private BaseWeightItemGeneric[] _weightItems;

        public override object Invoke(IContext context)
        {
            List<BaseWeightItemGeneric> weigthItems = new List<BaseWeightItemGeneric>(_weightItems.Length / 2);
            double totalWeight = 0;
            BaseWeightItemGeneric defaultItem = null;
            for (int i = 0; i < _weightItems.Length; i++)
            {
                BaseWeightItemGeneric item = _weightItems[i];
                double currentWeight = item.GetWeight(context);
                if (currentWeight != WeightGeneric.NOT_VALID)
                {
                    if (currentWeight != 0)
                    {
                        weigthItems.Add(item);
                        totalWeight += currentWeight;
                    }
                    else
                    {
                        // If several items report zero, the last one becomes the fallback.
                        defaultItem = item;
                    }
                }
            }
            BaseWeightItemGeneric result = null;
            // With no positively weighted item, the zero-weight fallback is chosen.
            if (totalWeight <= 0 || weigthItems.Count == 0)
            {
                result = defaultItem;
            }
            else
            {
                result = Weight(context, weigthItems, totalWeight);
            }
            return result.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            List<TreeNode> rawWeightItems = args.ListValue[0].ListValue;
            _weightItems = new BaseWeightItemGeneric[rawWeightItems.Count];
            if (_weightItems.Length == 0)
                throw new WeightItemsException();
            for (int i = 0; i < _weightItems.Length; i++)
            {
                _weightItems[i] = (BaseWeightItemGeneric)parser(rawWeightItems[i]);
            }
        }

        private BaseWeightItemGeneric Weight(IContext context, List<BaseWeightItemGeneric> items, double totalWeight)
        {
            BaseWeightItemGeneric result = null;
            // Example: weights 2 and 3 give a total of 5; a roll of 0.5 gives 2.5, subtracting 2
            // leaves 0.5 and subtracting 3 reaches -2.5, so the second item is picked.
            double valueInRange = JsRandom.NextDouble() * totalWeight;
            for (int i = 0, count = items.Count; i < count; i++)
            {
                // GetWeight is called a second time here, so each candidate's weight is evaluated
                // again during the draw.
                valueInRange -= items[i].GetWeight(context);
                if (valueInRange <= 0)
                {
                    result = items[i];
                    break;
                }
            }
            return result;
        }
    }
}
