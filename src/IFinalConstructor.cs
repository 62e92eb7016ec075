namespace Brimerel.Prometheus
{
    /// <summary>
    /// Must be implemented by wrappers around control objects.
    /// </summary>
    public interface IFinalConstructor
    {
        /// <summary>
        /// FinalConstruction is called by the ControlWrapperFactory.
        /// </summary>
        void AfterFinallyConstructed();
    }
}
