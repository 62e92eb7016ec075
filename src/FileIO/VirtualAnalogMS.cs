using System;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// The virtual analog traces reader of a raw file: the view of the file's enabled AD channels.
    /// </summary>
    public class VirtualAnalogMS : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualAnalogMS"/> class.
        /// </summary>
        /// <param name="fileName">The name of the raw file.</param>
        /// <param name="adMask">The mask that enables or disables AD channels.</param>
        public VirtualAnalogMS( string fileName, int adMask )
        {
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the view; the raw file drops it when it closes.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
