namespace PrideRen.BelleRio.NewJsTree.Generic
{
    /// <summary>
    /// Logic method, that works over values, returns any value.
    /// </summary>
    public abstract class JsGeneric : JsMethod<object>
    {

    }
}
