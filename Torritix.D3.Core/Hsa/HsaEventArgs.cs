/*
 * Wraps what the HSA channel raises: HSAInterface's listener puts each received XML string into an
 * HsaMessageContract inside HsaMessageEventArgs. HsaErrorEventArgs carries an exception instead.
 * Each value is read-only after construction.
 */
using System;

namespace Torritix.D3.Core.Hsa
{
    /// <summary>
    /// A message received on the HSA channel: its XML text.
    /// </summary>
    public class HsaMessageContract
    {
        public string Message { get; set; }
    }

    public class HsaMessageEventArgs : EventArgs
    {
        public HsaMessageEventArgs(HsaMessageContract messageContract)
        {
            MessageContract = messageContract;
        }

        public HsaMessageContract MessageContract { get; }
    }

    public class HsaErrorEventArgs : EventArgs
    {
        public HsaErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; }
    }
}
