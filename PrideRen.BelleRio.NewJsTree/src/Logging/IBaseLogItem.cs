namespace PrideRen.BelleRio.NewJsTree.Logging
{
    /// <summary>
    /// One record of an impact's action, written through JsImpact.LogAction and collected by IJsTreeLog.
    /// </summary>
    public interface IBaseLogItem
    {
    }
}
