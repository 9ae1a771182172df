/*
 * Exposes the list of key-value pairs that a complex event carries.
 */
using Torritix.Pla.P1.Common;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    interface IComplexEvent
    {       
        IList<KeyValuePair<string, string>> EventValue { get; set; }

    }
}
