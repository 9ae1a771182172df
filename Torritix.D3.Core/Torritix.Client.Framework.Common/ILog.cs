using System;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Logger passed to helpers that report their failures.
    /// </summary>
    public interface ILog
    {
        void Error(Exception exception, string message);
    }
}
