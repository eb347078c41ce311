/*
 * Strict greater-than condition: the first parsed value must exceed the second, so equal values
 * yield false; both operands are evaluated again against the context on every Invoke.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    class GreaterThanCondition : JsCondition
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override bool Invoke(IContext context)
        {
            return _firstArg.Invoke(context) > _secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = JsValue.ToValue(parser(args.ListValue[0]));
            _secondArg = JsValue.ToValue(parser(args.ListValue[1]));
        }
    }
}
