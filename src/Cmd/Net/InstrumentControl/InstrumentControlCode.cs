/*
 * Each member's integer value is the code itself; only IccUnknown is zero, and IccInit shares its
 * value with InstrumentDataCode.IdcInit.
 */
namespace Brimerel.Prometheus.Cmd.Net.InstrumentControl
{
    /// <summary>
    /// Command codes routed from Ici=>Ucp.
    /// </summary>
    public enum InstrumentControlCode
    {
        IccUnknown		  = 0,
        IccInit			  = 1953066569,
        IccSubscribe      = 1935832403,
        IccUnsubscribe    = 1968402005,
        IccStructure      = 1970435155,
        IccView			  = 2003134806,
        IccGetContextMenu = 1198419779,
        IccShowContextMenu= 1299083075,
        IccContextExecute = 1164865347
    }
}
