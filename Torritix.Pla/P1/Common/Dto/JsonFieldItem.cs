/*
 * One named JSON field with a string value and a flag marking nested content.
 */
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common.Dto
{
    [ComVisible(true)]
    public class JsonFieldItem
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public bool IsNested { get; set; }

        public JsonFieldItem()
        {
            // Fields start out as not nested unless a caller sets the flag.
            IsNested = false;
        }
    }
}
