using System;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Subscriber of a control, handed to a <see cref="SubscriberIteratorDelegate"/>.
    /// </summary>
    public class ControlSubscriber
    {
    }

    /// <summary>
    /// Subscriber of a control tree node, to which a <see cref="ControlTreeData"/> belongs.
    /// </summary>
    [Serializable]
    public class ControlTreeSubscriber
    {
    }
}
