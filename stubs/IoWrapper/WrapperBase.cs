// Stand-in for the factory of the suite's raw-file writer wrapper (Brimerel.Prometheus.IoWrapper),
// which wraps the instrument maker's raw-file library that can't be had here. Only the factories
// that the library's FileIO code calls.

using System.Collections.Generic;

namespace Brimerel.Prometheus.IoWrapper
{
    /// <summary>
    /// Creates the wrapper objects.
    /// </summary>
    public class WrapperBase
    {
        private static WrapperBase m_singleton = new WrapperBase();

        /// <summary>Gets the one factory.</summary>
        public static WrapperBase Singleton
        {
            get { return m_singleton; }
        }

        public IwIRawFileWriter CreateRawFileWriter( string fileName, bool overwrite )
        {
            return new IwIRawFileWriter( fileName, overwrite );
        }

        public IwHeaderItem CreateHeaderItem( string name, GenericDataTypes type, int precisionOrLength, bool scientific )
        {
            return new IwHeaderItem( name, type, precisionOrLength, scientific );
        }

        public IwRange CreateRange( double low, double high )
        {
            return new IwRange( low, high );
        }

        public IwMsReaction CreateMsReaction()
        {
            return new IwMsReaction();
        }

        public IwMsStage CreateMsStage( IEnumerable<IwMsReaction> reactions )
        {
            return new IwMsStage( reactions );
        }

        public IwScanEventBuilder CreateScanEventBuilder()
        {
            return new IwScanEventBuilder();
        }

        public IwScanStatistics CreateScanStatistics()
        {
            return new IwScanStatistics();
        }
    }
}
