using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Values
{
    /// <summary>
    /// Numeric node; any non-value method is wrapped in DynamicValue.
    /// </summary>
    public abstract class JsValue : JsMethod<double>
    {
        public static JsValue ToValue(JsMethod method)
        {
            return Cast<JsValue>(method, typeof(DynamicValue));
        }
    }
}
