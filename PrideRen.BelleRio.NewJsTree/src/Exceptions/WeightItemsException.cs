using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    /// <summary>Exception for Weight.Generic. Should be thrown only in case Weight contain no elements to chose from.
    /// </summary>
    public class WeightItemsException : JsTreeException
    {
        /// <summary>
        /// Raised while parsing when the weight list is empty, so Invoke never starts with no items
        /// at all.
        /// </summary>
        public WeightItemsException()
            :base("Generic weight method cannot be called with no elements")
        {
            
        }


    }
}
