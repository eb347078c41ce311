/*
 * Defines three events that each carry an item id string, for an item being created, removed and
 * updated, each a CompositeEvent over its own args class.
 */
using PrideRen.EventModel;

namespace PrideRen.Events
{
    public class ItemNewEventArgs
    {
        public ItemNewEventArgs(string itemId)
        {
            ItemId = itemId;
        }

        /// <summary>
        /// Only this args class fixes its id at construction; the remove and update args have
        /// public setters.
        /// </summary>
        public string ItemId { private set; get; }
    }

    public class ItemNewEvent : CompositeEvent<ItemNewEventArgs> {}

    public class ItemRemoveEventArgs
    {
        public ItemRemoveEventArgs(string itemId)
        {
            ItemId = itemId;
        }

        public string ItemId { get; set; }
    }

    public class ItemRemoveEvent : CompositeEvent<ItemRemoveEventArgs> {}

    public class ItemUpdateEventArgs
    {
        public ItemUpdateEventArgs(string itemId)
        {
            ItemId = itemId;
        }

        public string ItemId { get; set; }
    }

    public class ItemUpdateEvent : CompositeEvent<ItemUpdateEventArgs> {}
}
