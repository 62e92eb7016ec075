using System.Collections.Generic;

namespace Brimerel.Prometheus.FileIO.DataHeader
{
    #region Bunch
    /// <summary>
    /// This is the abstract base class of a bunch: a set of named items whose values are read from a provider.
    /// </summary>
    public abstract class Bunch
    {
        /// <summary>
        /// This returns a collection of item names supported by the bunch.
        /// </summary>
        public abstract ICollection<string> ItemNames { get; }

        /// <summary>
        /// This method tries to get the raw value for the item with the specified name.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="provider">The data provider.</param>
        /// <param name="value">The receiver for the item raw value.</param>
        /// <returns>True if the value is retrieved, false otherwise.</returns>
        public abstract bool TryGetRawValue(string name, object provider, out object value);

        /// <summary>
        /// This method tries to get the text value for the item with the specified name.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="provider">The data provider.</param>
        /// <param name="value">The receiver for the item content.</param>
        /// <returns>True if the value is retrieved, false otherwise.</returns>
        public abstract bool TryGetValue(string name, object provider, out string value);
    }
    #endregion
}
