namespace Brimerel.Prometheus.Cmd.Net.InstrumentData
{	
    /// <summary>
    /// Command codes routed from Ici=>Ucp. CURRENTLY UNUSED!
    /// </summary>
    public enum InstrumentDataPacket: int
    {
        IdpUnknown = 0,
        /// <summary>
        /// Header, TuneData, Trailer and StatusLog share their values with InstrumentDataStart.
        /// </summary>
        IdpHeader = 1684104520,
        IdpScan = 1851876179,
        IdpTuneData = 1701737812,
        IdpTrailer = 1818849876,
        IdpStatusLog = 1735347283,
        IdpErrorLog = 1735347269
    }
}
