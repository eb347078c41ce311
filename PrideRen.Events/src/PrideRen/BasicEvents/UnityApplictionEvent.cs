/*
 * Declares the scene-change event that PerSceneEventSystem listens to, and an application event
 * keyed by an enum so that subscribers can filter on quit or focus.
 */
using PrideRen.EventModelUtils;

namespace PrideRen.BasicEvents
{
    public class UnitySceneChangeEvent : OneSceneOnlyEvent<UnitySceneChangeEvent> { }

    public enum UnityApplictionEventType
    {
        ApplicationQuit,
        ApplicationFocus
    }

    public class UnityApplictionEvent : OneSceneOnlyEventEnumBased<UnityApplictionEventType, UnityApplictionEvent, UnityApplictionEventArgs>
    {
    }

    public class UnityApplictionEventArgs : IGlobalEventArgsWithType<UnityApplictionEventType>
    {
        public UnityApplictionEventArgs(UnityApplictionEventType type)
        {
            this.type = type;
        }
        /// <summary>
        /// The new() constraint in OneSceneOnlyEventEnumBased needs this constructor;
        /// GlobalPublish(type) creates the args and then sets type.
        /// </summary>
        public UnityApplictionEventArgs()
        {
        }

        public UnityApplictionEventType type { get; set; }
    }
}
