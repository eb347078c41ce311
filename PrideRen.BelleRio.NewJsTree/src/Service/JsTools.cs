/*
 * Helpers shared by tree nodes: evaluating a node against a temporarily swapped context object,
 * building arrays of children from config lists, and applying impacts to lists of members.
 * GenericEach filters members by an optional condition, keeps a random subset when asked, then
 * runs one impact per member; GenericEvenly sizes groups of impacts and hands a combining impact
 * to GenericEach.
 */
using System;
using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Service
{
    public static class JsTools
    {
        /// <summary>
        /// Evaluates element with newContextObject as context object and then restores the previous
        /// one; a null new object instead runs fallback in the unchanged context, or throws
        /// ContextSwitchException when there is no fallback.
        /// </summary>
        public static object SwitchContext(IContext context, JsMethod element, object newContextObject, JsMethod fallback = null)
        {
            object result;
            if (newContextObject != null)
            {
                object oldObject = context.Object;
                context.Object = newContextObject;

                result = element.BlindInvoke(context);
                context.Object = oldObject;
            }
            else
            {
                if (fallback == null)
                    throw new ContextSwitchException();

                result = fallback.BlindInvoke(context);
            }

            return result;
        }

        public static T[] ParseSimpleArray<T>(TreeNode arrayToParse, Func<object, T> converter)
        {
            // A null node throws; a node with no list or an empty one gives an empty array.
            if (arrayToParse == null)
                throw new ArrayParseException("Argument passed as arrayToParse should be of type TreeNode");

            var nodeArray = arrayToParse.ListValue;
            if (nodeArray == null || nodeArray.Count == 0)
                return new T[0];
            T[] result = new T[nodeArray.Count];

            for (int i = 0; i < nodeArray.Count; i++)
            {
                // The converter receives each element TreeNode typed as object.
                result[i] = converter(nodeArray[i]);
            }

            return result;
        }

        public static T[] ParseArray<T>(TreeNode arrayToParse, Func<TreeNode, JsMethod> parser, Func<JsMethod, T> converter) where T : JsMethod
        {
            if (arrayToParse == null)
                throw new ArrayParseException("Argument passed as arrayToParse should be of type TreeNode");

            var nodeArray = arrayToParse.ListValue;
            if (nodeArray == null || nodeArray.Count == 0)
                return new T[0];
            T[] result = new T[nodeArray.Count];

            for (int i = 0; i < nodeArray.Count; i++)
            {
                // Each element is deserialized first and then converted, for example
                // JsImpact.ToImpact wrapping a non-impact result.
                result[i] = converter(parser(nodeArray[i]));
            }

            return result;
        }

        internal static bool GenericEach(IContext context, List<object> members,
            JsImpact impact, JsCondition condition, int? randCount)
        {
            //filter members by condition

            List<object> selectedMembers;
            if (condition != null)
            {
                // Each member is tested as the context object; passing ones are kept in their
                // original order.
                selectedMembers = new List<object>(members.Count);
                var oldObject = context.Object;
                for (int i = 0; i < members.Count; i++)
                {
                    context.Object = members[i];

                    if (condition.Invoke(context))
                    {
                        selectedMembers.Add(context.Object);
                    }
                }
                context.Object = oldObject;
                // Errors raised by the condition checks are cleared before any impact runs.
                context.Error = null;
            }
            else
            {
                // Copying keeps the random removals below from changing the caller's list.
                selectedMembers = new List<object>(members);
            }

            //leave N members for invocation
            if (randCount != null)
            {
                // A null or non-positive count keeps every selected member.
                if (randCount > 0)
                {
                    randCount = Math.Min(randCount.Value, selectedMembers.Count);

                    // Example: 5 selected and a count of 2 leave 3 slots, so 3 random entries are
                    // removed and the 2 survivors keep their order. Precedence makes this (Count -
                    // randCount) ?? 0, and randCount is not null here.
                    int remainingSlots = selectedMembers.Count - randCount??0;

                    while (remainingSlots-- > 0)
                    {
                        int indexToRemove = JsRandom.Next(selectedMembers.Count);
                        selectedMembers.RemoveAt(indexToRemove);
                    }
                }
            }

            bool hasInvokedImpact = false;
            if (selectedMembers.Count > 0)
            {
                var oldObject = context.Object;
                for (int i = 0; i < selectedMembers.Count; i++)
                {
                    context.Object = selectedMembers[i];

                    // The impact's own return value is ignored.
                    impact.Invoke(context);
                }
                context.Object = oldObject;

                context.Error = null;

                // True means at least one member was selected, whatever the impacts returned.
                hasInvokedImpact = true;
            }

            return hasInvokedImpact;
        }

        internal static bool GenericEvenly(IContext context, List<object> members, JsImpact[] impacts,
            JsCondition condition, int? randCount)
        {
            // The count is a positive randCount or all members, capped by both the impact and
            // member counts; for example, randCount 2, 5 members and 4 impacts give 2.
            int count = randCount != null && randCount > 0 ? (int)randCount : members.Count;
            count = Math.Min(count, impacts.Length);
            count = Math.Min(count, members.Count);

            if (count <= 0)
                return false;

            // Example: 7 impacts over 3 members gives 2 impacts per group, and 7 % 3 = 1 is passed
            // as spare.
            int eachGroupCount = impacts.Length / count;
            // count is at least 1 here, so the modulo cannot divide by zero.
            int spareActions = impacts.Length % count;
            var dynamicImpact = new GenericEvenlyImpact(impacts, eachGroupCount, spareActions);

            // When every member gets exactly one impact, no random selection is requested;
            // otherwise GenericEach keeps count random members. The count uses the unfiltered
            // list, so a condition can leave fewer.
            int? resultRandCount = (members.Count == impacts.Length && members.Count == count) ?
                (int?)null : count;

            return GenericEach(context, members, dynamicImpact, condition, resultRandCount);
        }

        internal static bool CheckValueIsJsTree(TreeNode value)
        {
            bool isJsTreeDefinition = false;

            if (value != null && value.DictionaryValue != null)
            {
                // A dictionary whose method-name entry is null is not treated as a tree.
                isJsTreeDefinition = value.DictionaryValue.ContainsKey(JsTreeConstants.MethodNameKey) && value.DictionaryValue[JsTreeConstants.MethodNameKey] != null;
            }
            return isJsTreeDefinition;
        }
    }
}
