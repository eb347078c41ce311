using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    /// <summary>
    /// Provides exception when there are not enough data to fill necessary values.
    /// </summary>
    public class NotEnoughDataException:  JsTreeException
    {
        /// <summary>
        /// Signals that a tree supplies too few values to fill required arguments.
        /// </summary>
        public NotEnoughDataException(string message)
            :base(message)
        {
            
        }
    }
}
