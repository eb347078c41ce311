/*
 * Adapts any method into an impact by invoking it and casting its untyped result to bool; it is
 * only built directly, because ParseArguments throws.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Generic;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class GenericImpact: JsImpact
    {
        private JsMethod _genericMethod;

        public GenericImpact(JsMethod jsMethod)
        {
            _genericMethod = jsMethod;
        }

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            // A result that is not a bool makes this cast throw.
            return (bool)_genericMethod.BlindInvoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            throw new NotSupportedException();
        }

        
    }
}
