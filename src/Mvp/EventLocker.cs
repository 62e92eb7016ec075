using System;

namespace Brimerel.Prometheus.Mvp
{
    /// <summary>
    /// EventLocker class
    /// </summary>
    public class EventLocker : IDisposable
    {
        private IEventLocking   m_target;
        private ICloneable      m_dataProvider;
        private object          m_targetValue;

        /// <summary>
        /// EventLocker class ctor.
        /// </summary>
        /// <param name="target">object providing a lock</param>
        /// <param name="dataProvider">dirty tester providing a clone and a compare method</param>
        public EventLocker(ICloneable dataProvider, IEventLocking target)
        {
            m_dataProvider = dataProvider;
            m_target = target;
            // Snapshot taken before locking; Dispose compares the live provider against it to
            // decide whether anything changed.
            m_targetValue = m_dataProvider.Clone();
            m_target.PushDelayChanged();
        }

        public void Dispose()
        {
            var provider = m_dataProvider;
            var target = m_target;
            var value = m_targetValue;

            // Fields are cleared first, so a second Dispose finds a null snapshot and pops
            // nothing, keeping the lock count balanced.
            m_dataProvider = null;
            m_targetValue = null;
            m_target = null;

            if (value != null)
                target.PopDelayChanged(!provider.Equals(value));
        }
    }
}
