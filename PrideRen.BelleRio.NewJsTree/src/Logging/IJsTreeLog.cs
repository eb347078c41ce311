/*
 * Defines a log that accepts log items and hands back the collected list.
 */
using System.Collections.Generic;

namespace PrideRen.BelleRio.NewJsTree.Logging
{
    public interface IJsTreeLog
    {
        void Add(IBaseLogItem item);
        List<IBaseLogItem> GetItems();
    }
}
