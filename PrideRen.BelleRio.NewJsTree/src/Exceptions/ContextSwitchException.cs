/*
 * Exceptions for a context switch that cannot find its target object: one constructor names the
 * failing switch method in the message, while the parameterless one reports a missing fallback.
 */
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Context;
using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    public class ContextSwitchException : JsTreeException
    {
        public ContextSwitchException(JsMethod contextSwitchMethod): 
            base($"Trying to switch on {contextSwitchMethod}. But there are no such object in context. It's mandatory. Provide context with appropriate object")
        {
        }

        public ContextSwitchException():
            base("Context switching that by contract can fail wasn't provided with appropriate fallback")
        {
            
        }
    }
}
