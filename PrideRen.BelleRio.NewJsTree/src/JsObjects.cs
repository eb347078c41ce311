using System.Collections.Generic;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
    namespace ContextInterfaces
    {
        /// <summary>
        /// Gives the members of an object as a flat list.
        /// </summary>
        public interface IAggregatable
        {
        List<object> GetMembers();
        }
    }

    /// <summary>
    /// Keys constants
    /// </summary>
    namespace Service
    {
        public static class JsTreeConstants
        {
            /// <summary>
            /// Function name node key
            /// </summary>
            public const string MethodNameKey = "func";

            /// <summary>
            /// Function arguments node key
            /// </summary>
            public const string ArgumentsKey = "args";
        }
    }
}
