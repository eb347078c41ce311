/*
 * Tree exception that only passes a caller-supplied message on to JsTreeException.
 */
using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    public class ArrayParseException : JsTreeException
    {
        public ArrayParseException(string message)
            :base(message)
        {
            
        }
    }
}
