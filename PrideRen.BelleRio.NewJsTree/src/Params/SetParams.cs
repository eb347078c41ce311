/*
 * Merges the results of several params nodes in list order into one result, later nodes
 * overwriting keys from earlier ones.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;


namespace PrideRen.BelleRio.NewJsTree.Params
{
    public class SetParams : JsParams
    {
        #region jsTreeCode

        private JsParams[] _paramsSet;

        public SetParams()
        {
        }

        public override JsParamsResult Invoke(IContext context)
        {
            // Stays null when the list is empty or every part returns null, and null is then
            // returned.
            JsParamsResult result = null;
            for (int i = 0; i < _paramsSet.Length; i++)
            {
                var paramsPart = _paramsSet[i].Invoke(context);

                if (paramsPart != null)
                {
                    if (result == null)
                        result = new JsParamsResult();
                    // Entries are copied by key, so parts {a:1} then {a:2, b:3} give a = 2, b = 3.
                    result.Add(paramsPart);
                }
            }

            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _paramsSet = JsTools.ParseArray(args.ListValue[0], parser, JsParams.ToParams);
        }
        #endregion
    }
}
