using System;

namespace Brimerel.Prometheus.Mvp
{
    /// <summary>
    /// Model base class
    /// </summary>
    /// <typeparam name="T">type of model</typeparam>
    public abstract class ModelBase<T> : ICloneable, IEquatable<Object>, IEventLocker where T : class
    {
        #region Private members

        private LockManager    m_locker;
        private Boolean        m_mustFireChangeEvent;
        private EventHandler   m_changeEvent;

        #endregion

        #region EventLocking

        /// <summary>
        /// Event locking helper class
        /// </summary>
        protected class LockManager : IEventLocking
        {
            private ModelBase<T> m_parent;
            private Int32 m_delayCount;

            /// <summary>
            /// LockingManager class ctor.
            /// </summary>
            /// <param name="parent">parent model</param>
            public LockManager(ModelBase<T> parent)
            {
                m_parent = parent;

            }
            /// <summary>
            /// Delayed proerty
            /// </summary>
            public Boolean Delayed
            {
                get { return m_delayCount > 0; }
            }
            /// <summary>
            /// Lock event
            /// </summary>
            public void PushDelayChanged()
            {
                m_delayCount++;
            }
            /// <summary>
            /// Relase event
            /// </summary>
            /// <param name="modified">has something been modified during thin locking?</param>
            public void PopDelayChanged(Boolean modified)
            {
                // Modification flags from nested locks are OR-ed together, so a change made under
                // any inner lock still fires at the outermost pop.
                m_parent.MustFireChangeEvent = m_parent.MustFireChangeEvent | modified;
                m_delayCount--;
                // Only the outermost pop fires. Clamping at zero means an extra pop cannot leave
                // the count negative, which would make the next push report Delayed as false.
                if (m_delayCount <= 0)
                {
                    m_delayCount = 0;
                    m_parent.AutoFireChanged();
                }
            }
        }

        #endregion

        /// <summary>
        /// Specialized by Class and fires a DataChanged event
        /// if it is time to fire and something has been modified.
        /// </summary>
        protected virtual Boolean MustFireChangeEvent
        {
            get { return m_mustFireChangeEvent; }
            set { m_mustFireChangeEvent = value; }
        }

        /// <summary>
        /// Fires an event if it is time and something has been modified.
        /// </summary>
        protected virtual void AutoFireChanged()
        {
            // The flag is reset before handlers run, so changes made by a handler are tracked anew
            // and a throwing handler leaves no pending fire.
            Boolean fireData = MustFireChangeEvent;
            MustFireChangeEvent = false;

            if (fireData && m_changeEvent != null)
                m_changeEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Specifies if changes are fired immediately or are delayed
        /// </summary>
        /// <remarks>There can be more than one delayed operation, which can be
        /// specified by a counter.</remarks>
        protected virtual Boolean Delayed
        {
            get
            {
                // Delayed stays false until Locker has been read at least once.
                return m_locker != null && m_locker.Delayed;
            }
        }

        /// <summary>
        /// Gets called when the model's data got changed
        /// </summary>
        public event EventHandler DataChanged
        {
            add { m_changeEvent += value; }
            remove { m_changeEvent -= value; }
        }

        /// <summary>
        /// Compares this model with another and returns true if both are equal
        /// </summary>
        /// <param name="other">the other object to compare with</param>
        /// <returns>true if both are equal</returns>
        public override bool Equals(object other)
        {
            // Objects that are not T, including null, are never equal. EventLocker relies on this:
            // Clone must return a T, or every unlock counts as a modification.
            return other is T && this.Equals((T)other);
        }

        /// <summary>
        /// Return a hash code for this instance
        /// </summary>
        public abstract override int GetHashCode();

        /// <summary>
        /// Creates a deep copy of the model
        /// </summary>
        /// <returns>copy of the model</returns>
        public abstract object Clone();

        /// <summary>
        /// Compares this model with another and returns true if both are equal
        /// </summary>
        /// <param name="other">another instance of a sample type</param>
        /// <returns>true if the instances are equal</returns>
        public abstract bool Equals(T other);

        /// <summary>
        /// Returns the event locking object allowing to batch value changes
        /// without firing the DataChanged event till all are done.
        /// </summary>
        /// <returns>event locking class</returns>
        /// <remarks>The implementation ensures that new events are only fired when
        /// the model is modified. There is no need to check for modification
        /// in here unless you want to to avoid tests.</remarks>
        public virtual EventLocker Locker
        {
            get
            {
                if (m_locker == null)
                    m_locker = new LockManager(this);

                // Each read clones the model and pushes one lock onto the shared counter, so every
                // locker must be disposed. Nested lockers take the count 1, 2, 1, 0, and
                // DataChanged fires once, at 0.
                return new EventLocker(this, m_locker);
            }
        }
    }
}
