using System;
using System.Collections.Generic;
using Snmp;

namespace Comms
{
/// <summary>
/// Maintains a subscription to a single event of one or more key objects. It is necessary to maintain
/// a list of all subscriptions of an event
/// </summary>
internal class Subscription
{
    /// <summary>
    /// List of keys. Each key may have relative or absolute indexes
    /// </summary>
    public List<string> keys;
    /// <summary>
    /// The rate at which this subscription should be checked for events
    /// </summary>
    public enum Rate { STATIC=0, SLOW, FAST }
    /// <summary>
    /// STATIC is 0, so a Subscription whose rate is never assigned is treated as STATIC.
    /// </summary>
    public Rate rate;
    /// <summary>
    /// The handler function that is called when an event is detected. 
    /// </summary>
    public EventHandler<NotificationEventArgs> handler;
}
}
