namespace Brimerel.Prometheus.Type
{
    /// <summary>
    /// Boolean values as they are exchanged with the instrument.
    /// </summary>
    public enum BooleanType
    {
        False = 0,
        True = 1
    }
}
