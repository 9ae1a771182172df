using System.Collections.Generic;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Interface for a set of string objects
    /// </summary>
    public interface IStringSet : IBaseSet
    {
        /// <summary>
        /// Performs a union of the current string set and the newly passed string set
        /// </summary>
        /// <param name="data"> string object </param>
        void Add(string data);

        /// <summary>
        /// Performs a union of the current string set and the newly passed string set
        /// </summary>
        /// <param name="dataCollection"> Collection of string objects </param>
        void Add(IEnumerable<string> dataCollection);

        /// <summary>
        /// Performs a deletion of elements from the current string set
        /// </summary>
        /// <param name="data"> string object </param>
        void Remove(string data);

        /// <summary>
        /// Performs a deletion of elements from the current string set
        /// </summary>
        /// <param name="dataCollection"> Collection of string objects </param>
        void Remove(IEnumerable<string> dataCollection);

        /// <summary>
        /// Tests to see if the string set contains the passed string
        /// </summary>
        /// <param name="data"> string object </param>
        /// <returns> True if the Set contains the string value, false otherwise </returns>
        bool Contains(string data);
    }
}
