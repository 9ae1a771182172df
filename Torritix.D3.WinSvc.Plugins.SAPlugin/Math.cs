/*
 * Small integer helpers: a sum, the larger of two values, and the odd numbers up to a limit.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin
{
    [ExcludeFromCodeCoverage]
    public class Math
    {
        public int Add(int a, int b) => a + b;

        public int Max(int a, int b)
        {
            return a <= b ? b : a;
        }

        public IEnumerable<int> GetOddNumbers(int limit)
        {
            // The limit is inclusive: 7 yields 1, 3, 5, 7, and a negative limit yields nothing.
            for (int i = 0; i <= limit; i++)
                if (i % 2 != 0)
                    yield return i;
        }
    }
}
