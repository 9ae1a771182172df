/*
 * Command, arguments and process name, marked serializable so the bundle is passed by value
 * between application domains.
 */
using System;

namespace Torritix.D3.Core.Helpers
{
    [Serializable]
    public class IsolatedProcessParameters
    {
        public string Args { get; set; }

        public string Command { get; set; }

        public string ProcessName { get; set; }
    }
}
