/*
 * Condition that is true only when every child condition is true, evaluating children in order; an
 * empty list yields true.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;
using PrideRen.BelleRio.NewJsTree.Service;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    class AndCondition : JsCondition
    {
        private JsCondition[] _conditions;

        public override bool Invoke(IContext context)
        {
            bool result = true;
            for (int i = 0; i < _conditions.Length; i++)
            {
                // Once one child returns false, the rest are never invoked, so their side effects,
                // such as setting context.Error, are skipped.
                result = result && _conditions[i].Invoke(context);
                if (!result)
                    break;
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _conditions = JsTools.ParseArray(args.ListValue[0], parser, JsCondition.ToCondition);
        }
    }
}
