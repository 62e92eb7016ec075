namespace Brimerel.Prometheus.Cmd.Net.InstrumentData
{	
    /// <summary>
    /// Command codes routed from Ici=>Ucp. CURRENTLY UNUSED!
    /// </summary>
    public enum InstrumentDataStart: int
    {
        /// <summary>
        /// Each member has the same value as its namesake in InstrumentDataPacket.
        /// </summary>
        IdsUnknown = 0,
        IdsHeader = 1684104520,
        IdsTuneData = 1701737812,
        IdsTrailer = 1818849876,
        IdsStatusLog = 1735347283
    }
}
