/*
 * Parameterless per-scene event; its GlobalSubscribe subscriptions are disposed on scene change.
 */
using PrideRen.EventModelUtils;

namespace PrideRen.BasicEvents
{
    public class ScreenResizeEvent : OneSceneOnlyEvent<ScreenResizeEvent>
    {}
}
