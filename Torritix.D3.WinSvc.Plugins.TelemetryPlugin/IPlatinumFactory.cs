namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    /// <summary>
    /// IPlatinum factory Class
    /// </summary>
    public interface IPlatinumFactory
    {
        /// <summary>
        /// To Create IPlatinum instance
        /// </summary>
        /// <returns>New:IPlatinum</returns>
        IPlatinum GetNewInstance();
    }
}
