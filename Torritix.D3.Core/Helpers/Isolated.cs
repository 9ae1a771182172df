/*
 * Creates a new application domain that copies the current domain's setup, builds a T inside it
 * and exposes the returned proxy as Value. Disposing unloads that domain.
 */
using System;

namespace Torritix.D3.Core.Helpers
{
    public sealed class Isolated<T> : IDisposable where T : MarshalByRefObject
    {
        private AppDomain _domain;

        public Isolated()
        {
            _domain = AppDomain.CreateDomain("Isolated:" + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
            var type = typeof(T);
            Value = (T)_domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName);
        }

        public T Value { get; }

        public void Dispose()
        {
            // Clearing the field after unloading makes any later Dispose call do nothing.
            if (_domain != null)
            {
                AppDomain.Unload(_domain);
                _domain = null;
            }
        }
    }
}
