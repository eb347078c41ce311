/*
 * Applies an impact to the members of the current context. It takes the member list either from an
 * IAggregatable context object or from context.Members, then passes the list, condition and random
 * count to JsTools.GenericEach, which does the iteration.
 */
using System;
using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    class EachMemberImpact: JsImpact
    {
        private JsImpact _impactToApply;
        private JsCondition _condition;
        private int? _randCount;
        private bool? _all;

        public EachMemberImpact() : base()
        {
            
        }

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);
            var aggregatable = context.Object as IAggregatable;
            // At least one source of members is required; with neither, a BadContextException
            // names IAggregatable as the expected type.
            if (aggregatable == null && context.Members == null)
                throw new BadContextException(this, typeof(IAggregatable));
            List<Object> members;
            // The _all flag prefers the aggregatable's own member list over context.Members;
            // otherwise context.Members is used when present.
            if (_all == true && aggregatable != null) 
                members = aggregatable.GetMembers();
            else
                if (context.Members != null)
                    members = context.Members;
                else members = aggregatable.GetMembers();
            return JsTools.GenericEach(context, members, _impactToApply, _condition, _randCount);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _impactToApply = JsImpact.ToImpact(parser(args.ListValue[0]));
            _condition = JsCondition.ToCondition(parser(args.ListValue[1]));
            // Arguments are positional: impact, condition, random count, then the all flag.
            _randCount = args.ListValue[2].IntValue;
            _all = args.ListValue[3].BoolValue;
        }

     }
}
