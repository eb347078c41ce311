/*
 * Returns the child params only when a condition holds for the current context; otherwise it
 * returns null, which SetParams skips when merging.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Params
{
    internal class ConditionalParams : JsParams
    {
        private JsCondition _condition;
        private JsParams _params;

        #region JsTree code

        public override JsParamsResult Invoke(IContext context)
        {
            JsParamsResult result = null;
            if (_condition.Invoke(context))
                result = _params.Invoke(context);

            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // The first argument is the condition and the second the params; each is wrapped when
            // it is not already of the needed type.
            _condition = JsCondition.ToCondition(parser(args.ListValue[0]));
            _params = JsParams.ToParams(parser(args.ListValue[1]));
        }

        #endregion
    }
}
