using System;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Context;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Exceptions
{
    /// <summary>
    /// Occurs when for some method context object is required, but it's not provided.
    /// </summary>
    public class BadContextException:JsTreeException
    {
        /// <summary>
        /// The message names the method and the type the context object must have.
        /// </summary>
        public BadContextException(JsMethod methodType, Type necessaryType)
            :base($"To apply {methodType} to context object - context object should be of type {necessaryType}")
        {
        }
    }
}
