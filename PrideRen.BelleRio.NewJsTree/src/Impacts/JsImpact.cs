/*
 * Base class for impacts, tree nodes that perform actions and report whether they acted; it also
 * holds the log that subclasses write to through LogAction.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Logging;

namespace PrideRen.BelleRio.NewJsTree.Impacts
{
    public abstract class JsImpact : JsMethod<bool>
    {
        private IJsTreeLog _log;

        protected JsImpact()
        {
        }

        public static JsImpact ToImpact(JsMethod method)
        {
            // A method that is not already a JsImpact is wrapped in a GenericImpact built around
            // it.
            return Cast<JsImpact>(method, typeof(GenericImpact));
        }

        #region JsTree code

        /// <summary>
        /// Subclasses call this first so the context log is captured before LogAction is used; on
        /// its own it returns false.
        /// </summary>
        public override bool Invoke(IContext context)
        {
            _log = context.Log;

            return false;
        }

        protected void LogAction(IBaseLogItem item)
        {
            if (_log == null)
            {
                throw new InvalidOperationException("Attempt to log action without log.");
            }

            _log.Add(item);
        }

        #endregion
    }
}
