/*
 * Condition that yields true on every call and takes no arguments; ParseArguments ignores the node
 * it is given.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    class TrueCondition : JsCondition
    {

        public override bool Invoke(IContext context)
        {
            return true;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            
        }
    }
}
