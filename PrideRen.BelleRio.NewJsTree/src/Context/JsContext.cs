namespace PrideRen.BelleRio.NewJsTree.Context
{
    /// <summary>
    /// Context switch provides simple interface to switch context object.
    /// It searches context's certain field or reference for object accessibility in future
    /// Whilst executing mandatory impacts or parsing trees - error must be handled.
    /// </summary>
    public abstract class JsContext : JsMethod<object>
    {
    }
}
