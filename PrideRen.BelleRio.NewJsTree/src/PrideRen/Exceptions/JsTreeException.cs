/*
 * Message-only exception type that the JsTree exception classes derive from.
 */
using System;

namespace PrideRen.Exceptions
{
    public class JsTreeException:Exception
    {
        public JsTreeException(string message)
            :base(message)
        {
            
        }
    }
}
