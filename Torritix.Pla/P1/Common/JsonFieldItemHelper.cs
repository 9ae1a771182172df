/*
 * Builds one JSON name/value fragment from a JsonFieldItem as "name" : "value" followed by a comma
 * separator. MakeJsonFragment first wraps the item as a one-field object with BuildJson and checks
 * it with Utility.ValidateJson. Only when that check fails does it escape the value: it doubles
 * unpaired backslashes, then prefixes double quotes with a backslash, and it writes the result
 * back into item.Value. Nested items are emitted without surrounding quotes.
 */
using Torritix.Pla.P1.Common.Dto;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public class JsonFieldItemHelper
    {
        private const Char Quote = '"';

        public static String MakeJsonFragment(JsonFieldItem item)
        {
            if (item == null) { throw new ArgumentException("JSON field item cannot be null", "item"); }

            StringBuilder json = new StringBuilder();
            json.Append(Quote);
            json.Append(item.Name);
            json.Append(Quote);
            json.Append(" : ");

            // Nested values are appended without quotes, so they appear in the output exactly as
            // held.
            if (!item.IsNested)
            {
                json.Append(Quote);
            }

            bool IsValidJson = false;
            string validJson = BuildJson(item);
            int differ = 0;
            try
            {
                IsValidJson = Utility.ValidateJson(validJson);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                IsValidJson = false;
            }
            if (!IsValidJson)
            {
                if (item.Value.Contains("\\"))
                {

                    // Groups backslashes into runs of adjacent positions; an odd-length run has an
                    // unpaired backslash, so one more is inserted at the run's start. Example: in
                    // a\q the single backslash at 1 gives a\\q; in a\\\q the run at 1 has length
                    // 3, so one is added, giving four.
                    List<int> indexes = Utility.AllIndexesOf(item.Value, "\\");
                    indexes.Sort();
                    int count = 0;
                    Dictionary<int, int> BackSlashes = new Dictionary<int, int>();
                    for (int i = 0; i < indexes.Count; i++)
                    {
                        int counter = 1;
                        count = 1;
                        while (indexes.Contains(indexes[i] + counter))
                        {
                            counter++;
                            count++;
                        }
                        BackSlashes.Add(indexes[i], count);
                        // After a run, i jumps to the run's last index, so the loop increment
                        // moves past the whole run and no position inside it starts a new count.
                        if (count > 1)
                            i = indexes.IndexOf(indexes[i] + count - 1);
                    }
                    foreach (int key in BackSlashes.Keys)
                    {
                        if (BackSlashes[key] % 2 != 0)
                        {
                            item.Value = item.Value.Insert(key + differ, "\\");
                            // Each insertion shifts later characters right by one, so differ
                            // offsets the stored positions.
                            differ++;
                        }
                    }
                }
                if (item.Value.Contains("\""))
                {
                    // Positions are read again after the backslash pass, with differ reset; say
                    // "hi" with quotes at 4 and 7 gets backslashes inserted at 4 and then 8.
                    List<int> indexList = Utility.AllIndexesOf(item.Value, "\"");
                    differ = 0;
                    foreach (int index in indexList)
                    {
                        item.Value = item.Value.Insert(index + differ, "\\");
                        differ++;
                    }
                }
            }
            json.Append(item.Value);

            if (!item.IsNested)
            {
                json.Append(Quote);
            }
            json.Append(", ");
            return json.ToString();
        }

        /// <summary>
        /// Wraps the same name/value text in braces, without escaping or a trailing comma, giving
        /// the one-field object MakeJsonFragment validates.
        /// </summary>
        public static String BuildJson(JsonFieldItem item)
        {
            if (item == null) { throw new ArgumentException("JSON field item cannot be null", "item"); }

            StringBuilder json = new StringBuilder();
            json.Append(Quote);
            json.Append(item.Name);
            json.Append(Quote);
            json.Append(" : ");

            if (!item.IsNested)
            {
                json.Append(Quote);
            }
            json.Append(item.Value);
            if (!item.IsNested)
            {
                json.Append(Quote);
            }

            return "{" + json.ToString() + "}";
        }
    }
}
