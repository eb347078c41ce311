/*
 * Message-only tree exception; ContentLinkGeneric throws it when the context has no Content
 * provider to read from.
 */
using PrideRen.BelleRio.NewJsTree.Context;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    public class NoContentException: JsTreeException
    {                   
        public NoContentException(string message)
            :base(message)
        {
            
        }
    }
}
