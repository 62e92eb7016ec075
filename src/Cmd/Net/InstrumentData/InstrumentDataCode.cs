/*
 * Integer-valued codes like InstrumentControlCode: IdcUnknown is the zero default, and IdcInit
 * equals IccInit.
 */
namespace Brimerel.Prometheus.Cmd.Net.InstrumentData
{	
    /// <summary>
    /// Command codes routed from Ici=>Ucp. 
    /// </summary>
    public enum InstrumentDataCode: int
    {
        IdcUnknown = 0,
        IdcInit = 1953066569,
        IdcReply = 1819305298,
        IdcStart = 1953657939,
        IdcData = 1635017028,
        IdcAnalogTraces = 1668437089,
        IdcEnd = 6581829
    }
}
