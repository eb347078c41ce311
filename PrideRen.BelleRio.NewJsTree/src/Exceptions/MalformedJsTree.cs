/*
 * Tree exception that passes a caller-supplied message straight to JsTreeException.
 */
using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    public class MalformedJsTree: JsTreeException
    {
        public MalformedJsTree(string message): base(message)
        {
        }
    }
}
