/*
 * Runs a child impact a number of times computed from a value expression, optionally exposing a
 * 1-based loop counter to the child through a named context variable.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.BelleRio.NewJsTree.Service;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    internal class ForImpact : JsImpact
    {
        private JsValue _counterMethod;
        private JsImpact _impact;
        private string _variableName;

        #region Code for JsTree

        public override bool Invoke(IContext context)
        {
            base.Invoke(context);

            // A fractional count is randomly rounded down or up, so 2.4 runs twice or three times
            // with equal chance; zero or negative runs nothing.
            double counter = JsMath.RandomRound(_counterMethod.Invoke(context));
            bool injectVariable = !string.IsNullOrEmpty(_variableName);
            for (int i = 0; i < counter; i++)
            {
                if (injectVariable)
                    context.SetVar(_variableName, i + 1);

                _impact.Invoke(context);
                // Errors from one iteration are cleared so they do not carry into the next.
                context.Error = null;
            }

            // The variable is reset to 0 after the loop, even when no iteration ran.
            if (injectVariable)
                context.SetVar(_variableName, 0d);

            return true;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _counterMethod = JsValue.ToValue(parser(args.ListValue[0]));
            _impact = JsImpact.ToImpact(parser(args.ListValue[1]));
            // An empty or null name in the third argument turns off variable injection.
            _variableName = args.ListValue[2].StringValue;
        }

        #endregion
    }
}
