/*
 * Invokes child impacts in order until one returns true and returns that outcome; later children
 * are skipped, and false results when none succeed or the list is empty.
 */
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using System;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    internal class OrImpact : JsImpact
    {
        private JsImpact[] _impacts;

        #region Code for JsTree

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);

            bool hasInvoked = false;
            for (int i = 0; i < _impacts.Length; i++)
            {
                hasInvoked = hasInvoked || _impacts[i].Invoke(context);

                if (hasInvoked)
                    break;
            }

            return hasInvoked;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // Each element of the first argument list is parsed and wrapped as a JsImpact.
            _impacts = JsTools.ParseArray(args.ListValue[0], parser,
                JsImpact.ToImpact);
        }

        #endregion
    }
}
