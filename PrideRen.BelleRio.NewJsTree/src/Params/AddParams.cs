/*
 * Produces a one-entry parameter result whose value is either a nested tree parsed from config or
 * the raw config node itself.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;


namespace PrideRen.BelleRio.NewJsTree.Params
{
    internal class AddParams : JsParams
    {
        private const int ParamNameIndex = 0;
        private const int ParamValueIndex = 1;

        private string _key;
        private object _value;

        public AddParams()
        {
        }

        #region JsTree code

        public override JsParamsResult Invoke(IContext context)
        {
            JsParamsResult result = new JsParamsResult();
            // A null value gives an empty, non-null result instead of an entry holding null.
            if (_value != null)
            {
                result.Add(_key, _value);
            }

            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _key = args.ListValue[ParamNameIndex].StringValue;
            _value = ParseIfPossible(args.ListValue[ParamValueIndex], parser);
        }

        #endregion

        private object ParseIfPossible(TreeNode value, Func<TreeNode, JsMethod> parser)
        {
            // A node counts as a tree only when it is a dictionary with a non-null method name;
            // anything else, such as a number, is kept as a TreeNode that the JsParamsResult
            // getters unpack.
            return JsTools.CheckValueIsJsTree(value) ? parser(value) : value;
        }
    }
}
