/*
 * Converts flat JSON objects into lists of JsonFieldItem name/value pairs and back, and edits
 * those lists. MessageToFields and MessageToSecureFields read only top-level properties and drop
 * blank values unless the message carries isEvEmpty set to "yes", while EventValueToFields keeps
 * every property. Lookups and edits then work on the list, and FieldsToMessage rebuilds a JSON
 * string from it through JsonFieldItemHelper. The string overload of FieldsUpdate chains these
 * steps, and JsonAddUpdate merges two JSON strings directly without field lists.
 */
using Torritix.Pla.P1.Common.Dto;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public static class MessageTransformer
    {
        /// <summary>
        /// Nested objects and arrays become one field whose value is their JSON text, because
        /// JToken.ToString is taken as the value. Example: {"a":"1","b":" ","isEvEmpty":"yes"}
        /// yields a=1, b="" and isEvEmpty=yes; without the flag, b is left out.
        /// </summary>
        public static List<JsonFieldItem> MessageToFields(string json)
        {
            if (string.IsNullOrEmpty(json))
                throw new ArgumentException("Json string to deserialize cannot be null", nameof(json));

            List<JsonFieldItem> model = new List<JsonFieldItem>();
            var isEvEmpy = string.Empty;
            var jsonObj = JObject.Parse(json);
            // The flag is read before the loop because it may appear after the blank properties it
            // governs; only the exact lowercase string "yes" turns it on.
            if (jsonObj["isEvEmpty"] != null)
                isEvEmpy = jsonObj.GetValue("isEvEmpty")?.ToString();

            foreach (KeyValuePair<string, JToken> jObj in jsonObj)
            {
                var jValue = jObj.Value.ToString();
                // Whitespace-only values count as blank here, and a JSON null also gives an empty
                // string, so it is treated the same way.
                if (!string.IsNullOrWhiteSpace(jValue))
                {
                    var field = new JsonFieldItem
                    {
                        Name = jObj.Key,
                        Value = jValue
                    };

                    model.Add(field);
                }
                else//JStringVal(nul) and (isEvEmpty = yes)
                {
                    if (isEvEmpy == "yes")
                    {
                        var field = new JsonFieldItem
                        {
                            Name = jObj.Key,
                            Value = string.Empty
                        };

                        model.Add(field);
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Filters the same way as MessageToFields, but the input arrives as a SecureString that
        /// the finally block always disposes, whether parsing succeeds or throws, so the caller
        /// must not use it afterwards. The resulting field values are ordinary strings.
        /// </summary>
        public static List<JsonFieldItem> MessageToSecureFields(SecureString json)
        {
            try
            {
                if (json.Length < 1)
                    throw new ArgumentException("Json string to deserialize cannot be null", nameof(json));

                var model = new List<JsonFieldItem>();
                var isEvEmpy = string.Empty;
                var jsonObj = JObject.Parse(new NetworkCredential(string.Empty, json).Password);

                if (jsonObj["isEvEmpty"] != null)
                    isEvEmpy = jsonObj.GetValue("isEvEmpty")?.ToString();

                foreach (KeyValuePair<string, JToken> jObj in jsonObj)
                {
                    var jValue = new NetworkCredential(string.Empty, jObj.Value.ToString()).SecurePassword;

                    // Each value is wrapped in a SecureString only to test its length, so unlike
                    // MessageToFields a whitespace-only value has a length above zero and is kept
                    // as it is.
                    if (jValue.Length > 0)
                    {
                        var field = new JsonFieldItem
                        {
                            Name = jObj.Key,
                            Value = new NetworkCredential(string.Empty, jValue).Password
                        };

                        model.Add(field);
                    }
                    else//JStringVal(nul) and (isEvEmpty = yes)
                    {
                        if (isEvEmpy == "yes")
                        {
                            var field = new JsonFieldItem
                            {
                                Name = jObj.Key,
                                Value = string.Empty
                            };

                            model.Add(field);
                        }
                    }
                    // Runs on every iteration, for both the kept and the skipped branch.
                    jValue.Dispose();
                }
                isEvEmpy = null;

                return model;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                json.Dispose();
            }
        }

        /// <summary>
        /// Keeps every top-level property, including empty and null ones, and ignores isEvEmpty,
        /// which is returned as an ordinary field.
        /// </summary>
        public static List<JsonFieldItem> EventValueToFields(string json)
        {
            if (string.IsNullOrEmpty(json))
                throw new ArgumentException("Json string to deserialize cannot be null", nameof(json));

            List<JsonFieldItem> model = new List<JsonFieldItem>();
            var jsonObj = JObject.Parse(json);

            foreach (KeyValuePair<string, JToken> jObj in jsonObj)
            {
                var field = new JsonFieldItem
                {
                    Name = jObj.Key,
                    Value = jObj.Value.ToString(),
                };

                model.Add(field);
            }

            return model;
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively, and the first match wins. An empty string
        /// comes back both when nothing matches and when the match has an empty value.
        /// </summary>
        public static string ValueFromFields(List<JsonFieldItem> messageFields, string name)
        {
            if (messageFields == null)
                throw new ArgumentException("List of Json field items cannot be null", nameof(messageFields));

            var returnvalue = string.Empty;

            foreach (JsonFieldItem field in messageFields)
            {
                if (field.Name == name)
                {
                    returnvalue = field.Value;
                    break;
                }
            }

            return returnvalue;
        }

        public static string ValueFromFields(IQueryable<JsonFieldItem> messageFields, string name)
        {
            if (messageFields == null)
                throw new ArgumentException("List of Json field items cannot be null", nameof(messageFields));

            var returnvalue = string.Empty;
            var json = messageFields.FirstOrDefault(f => f.Name == name);

            if (json != null)
            {
                returnvalue = json.Value;
            }

            return returnvalue;
        }

        /// <summary>
        /// Drops the last character of the trimmed concatenation before wrapping it in braces;
        /// joined fragments ending in "a":"1", for example, would give { "a":"1" }.
        /// </summary>
        public static string FieldsToMessage(List<JsonFieldItem> messageFields)
        {
            if (messageFields == null)
                throw new ArgumentException("List of JSON fields cannot be null", nameof(messageFields));

            var sb = new StringBuilder();

            foreach (var jfield in messageFields)
            {
                sb.Append(JsonFieldItemHelper.MakeJsonFragment(jfield));
            }

            var strbld = sb.ToString().Trim();

            strbld = strbld.Substring(0, Math.Max(strbld.Length - 1, 0));
            strbld = $"{{ {strbld} }}";

            return strbld;
        }

        /// <summary>
        /// Names match case-insensitively and only the first match changes; its IsNested flag is
        /// overwritten too. The list and its items change in place, and with isUpdateOrAdd false a
        /// missing name is ignored instead of appended.
        /// </summary>
        public static void FieldsUpdate(List<JsonFieldItem> messageFields, string name, string value, bool isNested = false, bool isUpdateOrAdd = true)
        {
            if (messageFields == null)
                throw new ArgumentException("List of JSON fields cannot be null", nameof(messageFields));

            var isFound = false;

            foreach (var field in messageFields)
            {
                if (field.Name.ToLowerInvariant() == name.ToLowerInvariant())
                {
                    field.Value = value;
                    field.IsNested = isNested;
                    isFound = true;
                    break;
                }
            }

            if (!isFound & isUpdateOrAdd)
            {
                messageFields.Add(new JsonFieldItem { Name = name, Value = value, IsNested = isNested });
            }
        }

        /// <summary>
        /// Merges only top-level properties: each property of jsonFrom overwrites or is added to
        /// jsonTo, nested objects are replaced whole, and properties found only in jsonTo survive.
        /// Example: {"a":1} into {"a":0,"b":2} gives {"a":1,"b":2} as compact JSON.
        /// </summary>
        public static string JsonAddUpdate(string jsonFrom, string jsonTo)
        {
            if (string.IsNullOrEmpty(jsonFrom))
                throw new ArgumentException("jsonFrom cannot be null", nameof(jsonFrom));

            if (string.IsNullOrEmpty(jsonTo))
                throw new ArgumentException("jsonFrom cannot be null", nameof(jsonTo));

            var jsonFromObj = JObject.Parse(jsonFrom);
            var jsonToObj = JObject.Parse(jsonTo);

            foreach (KeyValuePair<string, JToken> jObj in jsonFromObj)
            {
                try
                {
                    var prp = jsonToObj.Property(jObj.Key);

                    if (prp != null)
                    {
                        prp.Value = jObj.Value;
                    }
                    else
                    {
                        jsonToObj.Add(jObj.Key, jObj.Value);
                    }
                }
                catch (Exception ex)
                {
                    // A property that fails to copy is traced as a warning and skipped, so the
                    // merge still returns the others.
                    System.Diagnostics.Trace.TraceWarning($"JsonAddUpdate({jsonFrom},{jsonTo}), Error: \n{ex.Message}");
                }
            }

            return jsonToObj.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Round-trips through MessageToFields and FieldsToMessage, so blank properties are dropped
        /// unless isEvEmpty is "yes" and a missing name is appended last. An empty string passes
        /// this null check but is rejected by MessageToFields.
        /// </summary>
        public static string FieldsUpdate(string json, string name, string value)
        {
            if (json == null)
                throw new ArgumentException("List of JSON fields cannot be null", nameof(json));

            var messageFields = MessageToFields(json);
            var isFound = false;

            foreach (var field in messageFields)
            {
                if (field.Name.ToLowerInvariant() == name.ToLowerInvariant())
                {
                    field.Value = value;
                    isFound = true;
                    break;
                }
            }

            if (!isFound)
            {
                messageFields.Add(new JsonFieldItem { Name = name, Value = value });
            }

            return FieldsToMessage(messageFields);
        }

        public static List<JsonFieldItem> RemoveField(List<JsonFieldItem> messageFields, string name)
        {
            if (messageFields == null)
                throw new ArgumentException("List of Json field items cannot be null", nameof(messageFields));

            // Returns a new list and leaves the input unchanged; it drops every field with that
            // exact, case-sensitive name, unlike the case-insensitive match in FieldsUpdate.
            return messageFields.Where((item) => item.Name != name).ToList();
        }
    }
}
