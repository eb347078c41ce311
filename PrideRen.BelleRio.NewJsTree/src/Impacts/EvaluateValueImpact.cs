/*
 * Impact that evaluates a JsValue only for its effect on the context, discarding the value and
 * reporting success.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    /// <summary>
    /// Impact that is used simply to evaluate given JsValue
    /// </summary>
    class EvaluateValueImpact: JsImpact
    {
        private JsValue _valueToEvaluate;

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            _valueToEvaluate.Invoke(context);
            // Success is reported whatever value was produced and whatever error the evaluation
            // set.
            return true;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _valueToEvaluate = JsValue.ToValue(parser(args.ListValue[0]));
        }
    }
}
