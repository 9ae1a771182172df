/*
 * Names the value kinds a rule's text value is read as.
 */
namespace Torritix.D3.ClientServerCommunication.Models
{
    using System;
    [Serializable]
    public enum DataType
    {
        String = 0,
        Number = 1,
        DateTime = 2,
        Boolean = 3
    }
}
