/*
 * Event that carries a change kind of NEW, UPDATED, ADDED or REMOVED plus untyped data, both
 * settable after construction.
 */
using System;
using PrideRen.EventModel;

public enum ValueObjectEventType
{
    NEW,
    UPDATED,
    ADDED,
    REMOVED
}

public class ValueObjectEventArgs
{
    public ValueObjectEventArgs(ValueObjectEventType type, object data)
    {
        Type = type;
        Data = data;
    }
    public ValueObjectEventType Type { get; set; }
    public object Data { get; set; }
}

public class ValueObjectEvent : CompositeEvent<ValueObjectEventArgs>
{
}
