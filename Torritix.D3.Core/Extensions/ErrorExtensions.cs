using System;
using System.Collections.Generic;

namespace Torritix.D3.Core.Extensions
{
    public static class ErrorExtensions
    {
        /// <summary>
        /// The messages of the exception and of each inner exception, outermost first.
        /// </summary>
        public static IEnumerable<string> GetInnerExceptionMessages(this Exception exception)
        {
            for (var e = exception; e != null; e = e.InnerException)
            {
                yield return e.Message;
            }
        }
    }
}
