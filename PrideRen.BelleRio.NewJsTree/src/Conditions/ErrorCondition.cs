/*
 * Wraps one condition and returns its result unchanged; when that result is false it writes a
 * fixed message into context.Error, while a true result leaves any earlier error untouched.
 */
using PrideRen.StreamSerialization.TreeNodeContainer;
using System;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    class ErrorCondition : JsCondition
    {
        private string _errorString;
        private JsCondition _condition;

        public override bool Invoke(IContext context)
        {
            bool result = _condition.Invoke(context);
            if (!result)
                context.Error = _errorString;
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _condition = ToCondition(parser(args.ListValue[0]));
            // The second argument is read as a raw string, not parsed into a method.
            _errorString = args.ListValue[1].StringValue;
        }
    }
}
