using System;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// The virtual analog traces reader of a raw file: the view of the file's enabled AD channels.
    /// </summary>
    public class VirtualAnalogMS : IDisposable
    {
        /// <summary>
        /// The name of the raw file, null after Dispose.
        /// </summary>
        private string m_fileName;

        /// <summary>
        /// Is the AD channel mask, in which a channel is enabled when its bit is set.
        /// </summary>
        private int m_adMask;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualAnalogMS"/> class.
        /// </summary>
        /// <param name="fileName">The name of the raw file.</param>
        /// <param name="adMask">The mask that enables or disables AD channels.</param>
        public VirtualAnalogMS( string fileName, int adMask )
        {
            m_fileName = fileName;
            m_adMask = adMask;
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the raw file.
        /// </summary>
        public void Dispose()
        {
            m_fileName = null;
        }

        #endregion
    }
}
