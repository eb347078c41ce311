/*
 * Built only through its constructor, since ParseArguments throws. It spreads a pool of impacts
 * across successive calls: each Invoke draws a quota of distinct impacts at random and removes
 * them from the pool, so later calls can only draw what is left.
 */
using System;
using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Context;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Generic;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class GenericEvenlyImpact: JsImpact
    {
        private List<JsImpact> _impacts;
        private int _impactsPerMember;
        private int _extraImpactCounter;

        public GenericEvenlyImpact(JsImpact[] impacts, int impactsPerMember, int extraImpactCounter)
        {
            _impacts = new List<JsImpact>(impacts);
            _impactsPerMember = impactsPerMember;
            _extraImpactCounter = extraImpactCounter;
        }

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            // Post-decrement means the first extraImpactCounter calls take one extra impact.
            // Example: 7 impacts, 2 per member and 1 extra give 3, then 2, then 2.
            int addition = _extraImpactCounter-- > 0 ? 1 : 0;
            for (int count = _impactsPerMember + addition, i = 0; i < count; i++)
            {
                int randomImpactNumber = JsRandom.Next(_impacts.Count);
                JsImpact impact = _impacts[randomImpactNumber];
                // Removing the drawn impact prevents repeats across calls, and the pool shrinks
                // for good.
                _impacts.RemoveAt(randomImpactNumber);
                impact.Invoke(context);
            }
            return true;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            throw new NotSupportedException();
        }


    }
}
