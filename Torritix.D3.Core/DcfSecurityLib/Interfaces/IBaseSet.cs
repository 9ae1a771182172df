namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Based interface for all common set methods
    /// </summary>
    public interface IBaseSet
    {
        /// <summary>
        /// Removes all elements from the set
        /// </summary>
        void Clear();

        /// <summary>
        /// Tests if set is empty
        /// </summary>
        /// <returns> True if empty, false otherwise </returns>
        bool IsEmpty();
    }
}
