/*
 * Thrown by WhileImpact when its iteration cap runs out before the repeated impact returns false.
 */
using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    public class InfiniteWhileLoopException: JsTreeException
    {
        public InfiniteWhileLoopException()
            :base("Infinite loop detected in WhileImpact")
        {
        }
    }
}
