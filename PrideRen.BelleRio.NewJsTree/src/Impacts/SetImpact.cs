/*
 * Invokes every child impact in list order, ignoring their results, then clears any context error
 * they left.
 */
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;
using System;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    public class SetImpact : JsImpact
    {
        private JsImpact[] _impacts;

        #region code for JsTree

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);

            for (int i = 0; i < _impacts.Length; i++)
                _impacts[i].Invoke(context);

            // Clearing the error here keeps failures of individual children from reaching the
            // caller of the set.
            context.Error = null;
            return true;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _impacts = JsTools.ParseArray(args.ListValue[0], parser,
                JsImpact.ToImpact);
        }

        #endregion always returns true
    }
}
