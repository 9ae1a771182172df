namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Both methods throw on failure instead of returning an empty string.
    /// </summary>
    public interface IServiceTagHelper
    {
        /// <summary>
        /// Returns the service tag with manufacture date in the format:
        /// [ServiceTag] - [MANUFACTURE DATE IN WMI FORMAT (yyyyMMddhhmmss.mmmmmm+UTC)]
        /// In case of an error, a throw will occur with the base exception
        /// set to the Error Query.
        /// </summary>
        string GetServiceTagPlus();

        /// <summary>
        /// Returns the service tag.
        /// In case of an error, a throw will occur with the base exception
        /// set to the Error Query.
        /// </summary>
        string GetServiceTag();
    }
}
