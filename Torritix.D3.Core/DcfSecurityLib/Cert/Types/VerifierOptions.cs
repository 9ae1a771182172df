/*
 * Holds one combinable VerifierOption value in a public property, which callers build with Set,
 * Add and Remove, query with Contains, and clear with Reset.
 */
using Torritix.D3.Core.DcfSecurityLib.Interfaces;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Types
{
    public class VerifierOptions : IVerifierOptions
    {
        public VerifierOption Value { get; set; }

        public VerifierOptions() : this(VerifierOption.None)
        {
        }

        public VerifierOptions(VerifierOption value)
        {
            Set(value);
        }

        public VerifierOption Get()
        {
            return Value;
        }

        public void Set(VerifierOption value)
        {
            Value = value;
        }

        public void Add(VerifierOption value)
        {
            Value |= value;
        }

        public void Remove(VerifierOption value)
        {
            Value &= ~value;
        }

        public bool Contains(VerifierOption value)
        {
            // HasFlag is true only when every bit of value is set, so a combined argument needs
            // all its bits and None always matches.
            return Value.HasFlag(value);
        }

        public void Reset()
        {
            Set(VerifierOption.None);
        }
    }
}
