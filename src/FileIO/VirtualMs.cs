using System;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// The virtual mass spectrometer of a raw file: the view of the file's MS data that the file hands out.
    /// </summary>
    public class VirtualMs : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualMs"/> class.
        /// </summary>
        /// <param name="rawFile">The raw file whose MS data this object represents.</param>
        public VirtualMs( RawFile rawFile )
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
