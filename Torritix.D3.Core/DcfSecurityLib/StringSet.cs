using Torritix.D3.Core.DcfSecurityLib.Interfaces;
using System;
using System.Collections.Generic;

namespace Torritix.D3.Core.DcfSecurityLib
{
    /// <summary>
    /// Provides a base class for string-based unordered (case-insensitive) set implementations.
    /// </summary>
    public abstract class StringSet : IStringSet, IEnumerable<string>
    {
        /// <summary>
        /// The invariant culture with case ignored makes "ABC" and "abc" one entry, independent of
        /// the current culture.
        /// </summary>
        private readonly HashSet<string> _Strings = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        // Adds a string to this set
        public virtual void Add(string str)
        {
            if (str == null)
            {
                // The message text is passed where a parameter name is expected.
                throw new ArgumentNullException("Argument 'str' is null");
            }

            // Empty and whitespace-only strings are never stored, so enumeration yields only
            // non-blank values.
            if (String.IsNullOrWhiteSpace(str))
            {
                throw new ArgumentException("Argument 'str' is invalid: '" + str + "'");
            }

            // Adding a duplicate, in any casing, is a no-op. The first spelling is the one kept.
            _Strings.Add(str);
        }

        // Adds a series of strings to this set
        public virtual void Add(IEnumerable<string> strs)
        {
            if (strs == null)
            {
                throw new ArgumentNullException("Argument 'strs' is null");
            }

            // Stops at the first null or blank item and throws. Items added before it stay in the
            // set.
            foreach (var str in strs)
            {
                Add(str);
            }
        }

        // Removes a string from this set
        public virtual void Remove(string str)
        {
            if (str == null)
            {
                throw new ArgumentNullException("Argument 'str' is null");
            }

            // Blank values are rejected even though the set could never contain them.
            if (String.IsNullOrWhiteSpace(str))
            {
                throw new ArgumentException("Argument 'str' is invalid: '" + str + "'");
            }

            // Removing a string that is not present is silently ignored.
            _Strings.Remove(str);
        }

        // Removes a series of strings from this set
        public virtual void Remove(IEnumerable<string> strs)
        {
            if (strs == null)
            {
                throw new ArgumentNullException("Argument 'strs' is null");
            }

            // A bad item throws partway through, after earlier items have already been removed.
            foreach (var str in strs)
            {
                Remove(str);
            }
        }

        // Returns true if this set contains the specified string
        public virtual bool Contains(string str)
        {
            if (str == null)
            {
                throw new ArgumentNullException("Argument 'str' is null");
            }

            // Blank input throws instead of returning false.
            if (String.IsNullOrWhiteSpace(str))
            {
                throw new ArgumentException("Argument 'str' is invalid: '" + str + "'");
            }

            return _Strings.Contains(str);
        }

        // Clears the contents of this set
        public virtual void Clear()
        {
            _Strings.Clear();
        }

        // Returns true if this set is empty, otherwise false
        public virtual bool IsEmpty()
        {
            return _Strings.Count == 0;
        }

        // IEnumerable<string> implementation

        public virtual IEnumerator<string> GetEnumerator()
        {
            // Adding or removing while enumerating invalidates this enumerator. Enumeration order
            // is not defined.
            return _Strings.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
