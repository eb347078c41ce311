using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Context
{
    /// <summary>
    /// Initiates context switching to <value>IContext.Initial</value>
    /// </summary>
    public class InitialContext : JsContext
    {
        /// <summary>
        /// The wrapped method from the first argument, run after the context is switched to the
        /// initial object.
        /// </summary>
        private JsMethod _genericMethod;

        public override object Invoke(IContext context)
        {
            // A missing initial object throws ContextSwitchException instead of running the method
            // against the current object.
            if (context.Initial == null)
                throw new ContextSwitchException(this);
            // JsTools.SwitchContext performs the switch and returns the wrapped method's result.
            return JsTools.SwitchContext(context, _genericMethod, context.Initial);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _genericMethod = parser(args.ListValue[0]);
        }
    }
}
