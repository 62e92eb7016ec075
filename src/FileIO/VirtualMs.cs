using System;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// The virtual mass spectrometer of a raw file: the view of the file's MS data that the file hands out.
    /// </summary>
    public class VirtualMs : IDisposable
    {
        /// <summary>
        /// The raw file whose MS data this object represents, null after Dispose.
        /// </summary>
        private RawFile m_rawFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualMs"/> class.
        /// </summary>
        /// <param name="rawFile">The raw file whose MS data this object represents.</param>
        public VirtualMs( RawFile rawFile )
        {
            m_rawFile = rawFile;
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the raw file.
        /// </summary>
        public void Dispose()
        {
            m_rawFile = null;
        }

        #endregion
    }
}
