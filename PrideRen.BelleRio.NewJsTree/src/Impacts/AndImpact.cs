/*
 * Impact that runs child impacts in order and succeeds only if every one succeeds, stopping at the
 * first failure so later impacts never run.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Generic;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class AndImpact: JsImpact
    {
        private JsImpact[] _impacts;

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            bool result = true;
            for (int i = 0; i < _impacts.Length; i++)
            {
                // Impacts applied before a failure are not undone; an empty list returns true.
                result = result && _impacts[i].Invoke(context);
                if (!result)
                    break;
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _impacts = JsTools.ParseArray(args.ListValue[0], parser, JsImpact.ToImpact);
        }

 
    }
}
