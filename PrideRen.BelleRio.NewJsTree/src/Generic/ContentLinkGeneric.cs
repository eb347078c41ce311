/*
 * Reads a value from the context's Content provider by a path of tree nodes and turns it into a
 * result: a JsMethod is invoked, a dictionary node is parsed and then invoked, and anything else
 * goes through JsMath.Double. ParseArguments treats every argument except the last as the path and
 * the last as the default for a null lookup.
 */
using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Context;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Generic

{
    /// <summary>
    /// Outputs field of content. Content is from context.
    /// </summary>
    public class ContentLinkGeneric : JsGeneric
    {
        private TreeNode[] _contentPath;
        private TreeNode _defaultValue;
        /// <summary>
        /// The parser is kept so dictionary nodes found at run time can be parsed when Invoke meets
        /// them.
        /// </summary>
        private Func<TreeNode, JsMethod> _parser;

        public ContentLinkGeneric()
        {
        }

        public override object Invoke(IContext context)
        {
            if (context.Content == null)
                throw new NoContentException($"{this} cannot be used without providing context with Content provider");
            object result;
            var rawResult = context.Content.GetContentByPath(_contentPath);
            if (rawResult == null)
            {
                // Example: with arguments [a, b, 5] the path is [a, b], and 5 is used when nothing
                // is found there.
                rawResult = _defaultValue;
            }

            if (rawResult is JsMethod)
            {
                var method = rawResult as JsMethod;
                result = method.BlindInvoke(context);
            }
            else
            {
                var node = rawResult as TreeNode;
                if (node != null && node.DictionaryValue != null)
                {
                    JsMethod jsMethod = _parser(node);
                    result = jsMethod.BlindInvoke(context);
                }
                else
                {
                    result = JsMath.Double(rawResult);
                }
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _parser = parser;
            int index = args.ListValue.Count - 1;
            _defaultValue = args.ListValue[index];
            if (JsTools.CheckValueIsJsTree(_defaultValue))
            {
                // The parsed method is discarded; the default stays a TreeNode and is parsed again
                // in Invoke if it holds a dictionary.
                parser(_defaultValue);
            }
            // The path has one fewer entry than the argument list, because the last entry is the
            // default.
            _contentPath = new TreeNode[index];
            for (int i = 0; i < index; i++)
            {
                _contentPath[i] = args.ListValue[i];
            }
        }

    }
}
