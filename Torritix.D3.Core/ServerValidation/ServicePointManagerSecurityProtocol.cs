/*
 * Keeps ServicePointManager.SecurityProtocol pinned to a private copy, _current, from which Ssl3,
 * Tls and Tls11 are filtered out. Every public member takes one lock and first calls Resync to
 * write _current back over the global setting. It then reads or changes _current through Current,
 * whose setter writes through again, so a change made to the global setting elsewhere lasts only
 * until the next call here. Add, Remove and Set skip a change that would leave no protocols, or
 * throw when throwOnError is true.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Torritix.D3.Core.ServerValidation
{
    /// <summary>
    /// Manage <see cref="ServicePointManager.SecurityProtocol"/> setting.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class ServicePointManagerSecurityProtocol
    {
        public const SecurityProtocolType DefaultApprovedList = SecurityProtocolType.Tls12;
        public const SecurityProtocolType DefaultRestrictedList = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11;

        private static readonly object _syncObj = new object();

        /// <summary>
        /// Starts from whatever the process had when the type was initialized, filtered. If only
        /// restricted protocols or 0 were set, Tls12 is used instead.
        /// </summary>
        private static SecurityProtocolType _current = FilterOrDefault(ServicePointManager.SecurityProtocol);

        /// <summary>
        /// Current setting.
        /// </summary>
        public static SecurityProtocolType Current
        {
            // Nested locking from UseDefault, Add and the other members works because lock is
            // re-entrant on the same thread.
            get
            {
                lock (_syncObj)
                {
                    Resync();
                    return _current;
                }
            }
            private set
            {
                lock (_syncObj)
                {
                    _current = value;
                    Resync();
                }
            }
        }

        /// <summary>
        /// Uses only the <see cref="DefaultApprovedList"/>, optionally keeping the existing settings.
        /// </summary>
        /// <param name="keepExisting"></param>
        public static void UseDefault(bool keepExisting = true)
        {
            lock (_syncObj)
            {
                Resync();
                var protocols = DefaultApprovedList;
                if (keepExisting)
                {
                    // Any approved protocol already present is kept alongside Tls12; with
                    // keepExisting false, the result is exactly Tls12.
                    protocols |= Current;
                }
                Current = protocols;
            }
        }

        public static void Add(SecurityProtocolType protocols, bool throwOnError = false)
        {
            lock (_syncObj)
            {
                Resync();
                protocols = Filter(protocols);
                if (protocols != 0)
                {
                    Current |= protocols;
                }
                else if (throwOnError)
                {
                    throw new ArgumentException(
                        $"Handling error: attempt to add no protocols (protocols: {protocols}, restrictedlist: {DefaultRestrictedList})");
                }
            }
        }

        public static void Remove(SecurityProtocolType protocols, bool throwOnError = false)
        {
            lock (_syncObj)
            {
                Resync();
                // The input needs no filtering, because clearing bits cannot add a restricted
                // protocol. Example: with current Tls12, removing Tls12 gives 0, so nothing
                // changes.
                var newProtocols = Current & ~protocols;
                if (newProtocols != 0)
                {
                    Current = newProtocols;
                }
                else if (throwOnError)
                {
                    throw new ArgumentException(
                        $"Handling error: attempt to remove resulted in no remaining protocols (protocols: {protocols}, current: {Current})");
                }
            }
        }

        public static void Set(SecurityProtocolType protocols, bool throwOnError = false)
        {
            lock (_syncObj)
            {
                Resync();
                protocols = Filter(protocols);
                if (protocols != 0)
                {
                    Current = protocols;
                }
                else if (throwOnError)
                {
                    throw new ArgumentException(
                        $"Handling error: attempt to set no protocols (protocols: {protocols}, restrictedlist: {DefaultRestrictedList})");
                }
            }
        }

        public static bool HasNewer(SecurityProtocolType protocols)
        {
            lock (_syncObj)
            {
                Resync();

                if (protocols == 0)
                {
                    return false;
                }

                var supported = (SecurityProtocolType[])Enum.GetValues(typeof(SecurityProtocolType));
                var current = Current;
                // The scan runs from the highest enum value downward, and the first protocol found
                // in either set decides. Example: protocols Tls11 with current Tls12 gives false,
                // because Tls12 is found first in current.
                for (int i = supported.Length - 1; i >= 0; i--) //Assumes higher versions come later in the list
                {
                    var p = supported[i];
                    var expectedHas = protocols.HasFlag(p);
                    var currentHas = current.HasFlag(p);
                    if (expectedHas)
                    {
                        return !currentHas;
                    }

                    if (currentHas)
                    {
                        return false;
                    }
                }

                return false;
            }
        }

        public static void Reset(SecurityProtocolType protocols)
        {
            lock (_syncObj)
            {
                // Unlike the other members, this writes the unfiltered value to the global setting
                // while _current keeps the filtered one. The next Resync then replaces, for
                // example, Tls|Tls12 with Tls12.
                _current = FilterOrDefault(protocols);
                ServicePointManager.SecurityProtocol = protocols;
            }
        }

        private static SecurityProtocolType Filter(SecurityProtocolType protocols)
        {
            // Example: Tls|Tls12 becomes Tls12, and Tls11 alone becomes 0.
            return protocols & ~DefaultRestrictedList;
        }

        private static SecurityProtocolType FilterOrDefault(SecurityProtocolType protocols)
        {
            protocols = Filter(protocols);
            if (protocols == 0)
            {
                protocols = DefaultApprovedList;
            }
            return protocols;
        }

        private static void Resync()
        {
            ServicePointManager.SecurityProtocol = _current;
        }
    }
}
