namespace Torritix.Client.Framework.Security.Interfaces
{
    /// <summary>
    /// Result of <see cref="PathHelper.CheckPathRedirection"/>.
    /// </summary>
    public enum PathRedirectionReturn
    {
        /// <summary>
        /// The path exists and neither it nor any parent is a reparse point.
        /// </summary>
        SafePath,

        /// <summary>
        /// The path does not exist; no existing parent is a reparse point.
        /// </summary>
        PathNotFound,

        /// <summary>
        /// The path is empty or malformed.
        /// </summary>
        InvalidPath,

        /// <summary>
        /// The path or one of its parents is a reparse point (symbolic link, junction).
        /// </summary>
        UnsafePath,

        /// <summary>
        /// The check itself failed.
        /// </summary>
        PathHelperError
    }
}
