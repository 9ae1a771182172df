using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.D3.Core.Helpers
{
  /// <summary>
  /// Class to add extension methods for Async Programming.
  /// </summary>
  public static class ForEachAsyncHelper
  {

    /// <summary>
    /// Executes the given action as an Async Task.
    /// </summary>
    /// <param name="func">The action to task object to be run asynchronously </param>
    public static async Task ForEachAsync<T>(this List<T> list, Func<T, Task> func)
    {
      foreach (var value in list)
      {
        // Items run one after another, each awaited before the next starts, not in parallel. The
        // first exception stops the loop and propagates.
        await func(value).ConfigureAwait(false);
      }
    }
  }
}
