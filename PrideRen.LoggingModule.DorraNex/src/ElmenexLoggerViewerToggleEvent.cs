using PrideRen.EventModel;

namespace PrideRen.LoggingModule.DorraNex
{
    /// <summary>
    /// Событие оповещающее об изменении состояния окна логгера.
    /// Если false окно закрыто.
    /// </summary>
    public class ElmenexLoggerViewerToggleEvent: CompositeEvent<bool>
    {
    }
}
