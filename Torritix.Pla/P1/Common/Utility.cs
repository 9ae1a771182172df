/*
 * Small standalone helpers for parsing integers, finding substring positions and checking that
 * text is a JSON object.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public class Utility
    {
        /// <summary>
        /// Null, non-numeric and out-of-range text all return 0, the same as the text "0".
        /// </summary>
        public static int StringToInt(string value)
        {
            if (!int.TryParse(value, out var result))
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Matches never overlap because the search resumes after each match: "aaaa" searched for
        /// "aa" gives [0, 2].
        /// </summary>
        public static List<int> AllIndexesOf(string str, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("the string to find may not be empty", nameof(value));
            }

            var indexes = new List<int>();
            int index = 0;

            while (true)
            {
                index = str.IndexOf(value, index);
                if (index == -1)
                {
                    return indexes;
                }
                indexes.Add(index);
                index += value.Length;
            }

        }

        /// <summary>
        /// Only a JSON object counts as valid; an array such as [1] fails with a
        /// JsonReaderException, which is a JsonException, so it returns false.
        /// </summary>
        public static bool ValidateJson(string json)
        {
            bool retval = false;

            try
            {
                JObject model = JObject.Parse(json);
                retval = true;
            }
            catch (JsonException)
            {
                retval = false;
            }

            return retval;
        }
    }
}
