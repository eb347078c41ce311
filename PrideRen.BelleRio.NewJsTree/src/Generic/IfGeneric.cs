using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Context;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Generic
{
    /// <summary>
    /// Chooses between two methods by a condition: each call invokes exactly one branch and returns
    /// its result as an untyped object.
    /// </summary>
    public class IfGeneric : JsGeneric
    {
        private JsCondition _condition;
        private JsMethod _ifTrueMethod;
        private JsMethod _ifFalseMethod;
        public override object Invoke(IContext context)
        {
            object result;
            if(_condition.Invoke(context))
            {
                result = _ifTrueMethod.BlindInvoke(context);                
            }
            else
            {
                result = _ifFalseMethod.BlindInvoke(context);
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // Arguments are positional: condition, then the true branch, then the false branch,
            // and all three are parsed up front.
            _condition = JsCondition.ToCondition(parser(args.ListValue[0]));
            _ifTrueMethod = parser(args.ListValue[1]);
            _ifFalseMethod = parser(args.ListValue[2]);
        }


    }
}
