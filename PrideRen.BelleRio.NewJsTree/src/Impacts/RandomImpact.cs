/*
 * Invokes a child impact with a probability given as a percentage and returns the child's result,
 * or false when the roll fails.
 */
using PrideRen.StreamSerialization.TreeNodeContainer;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.BelleRio.NewJsTree.Service;
using System;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    internal class RandomImpact : JsImpact
    {
        private JsValue _probabilityMethod;
        private JsImpact _impact;

        #region Code for JsTree

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);

            // The percentage is scaled to 0..1, so 25 gives 0.25; since NextDouble stays below 1,
            // 100 or more always passes and 0 or less never does.
            var chance = _probabilityMethod.Invoke(context) / 100.0;
            return (JsRandom.NextDouble() < chance) ? _impact.Invoke(context) : false;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _probabilityMethod = JsValue.ToValue(parser(args.ListValue[0]));
            _impact = JsImpact.ToImpact(parser(args.ListValue[1]));
        }

        #endregion
    }
}
