// Stand-in for Windows.Storage ApplicationData, ApplicationDataContainer and ApplicationDataContainerSettings (the UWP app's LocalSettings): the values live in LocalSettings.txt beside the program, one "key=value" line each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        private ApplicationData()
        {
        }

        public static ApplicationData Current { get; } = new ApplicationData();

        /// <summary>The app's local settings: LocalSettings.txt in the program's folder.</summary>
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalSettings.txt"));
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string file)
        {
            this.Values = new ApplicationDataContainerSettings(file);
        }

        public ApplicationDataContainerSettings Values { get; }
    }

    /// <summary>
    /// The settings of a container. Every read loads the file anew and every change writes it
    /// back, so what the client writes in between is seen. Values are kept as text; a key that is
    /// not set reads as null, as in UWP.
    /// </summary>
    public sealed class ApplicationDataContainerSettings : IDictionary<string, object>
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string file;

        internal ApplicationDataContainerSettings(string file)
        {
            this.file = file;
        }

        public object this[string key]
        {
            get => this.Read().TryGetValue(key, out var value) ? value : null;
            // Whatever is stored comes back as its invariant-culture text, so an int written here
            // reads back as a string, unlike UWP, which returns the value with the type it was
            // stored with.
            set => this.Change(values => values[key] = Text(value));
        }

        public ICollection<string> Keys => this.Read().Keys;

        public ICollection<object> Values => this.Read().Values.Cast<object>().ToList();

        public int Count => this.Read().Count;

        public bool IsReadOnly => false;

        public void Add(string key, object value) => this.Change(values => values.Add(key, Text(value)));

        public void Add(KeyValuePair<string, object> item) => this.Add(item.Key, item.Value);

        public bool ContainsKey(string key) => this.Read().ContainsKey(key);

        public bool Contains(KeyValuePair<string, object> item) => this.TryGetValue(item.Key, out var value) && Equals(value, Text(item.Value));

        public bool TryGetValue(string key, out object value)
        {
            var found = this.Read().TryGetValue(key, out var text);
            value = text;
            return found;
        }

        public bool Remove(string key)
        {
            var removed = false;
            this.Change(values => removed = values.Remove(key));
            return removed;
        }

        public bool Remove(KeyValuePair<string, object> item) => this.Contains(item) && this.Remove(item.Key);

        public void Clear() => this.Change(values => values.Clear());

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() =>
            this.Read().Select(p => new KeyValuePair<string, object>(p.Key, p.Value)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(this.file))
            {
                foreach (var line in File.ReadAllLines(this.file, Utf8))
                {
                    var split = line.IndexOf('=');
                    if (split > 0)
                    {
                        values[line.Substring(0, split)] = line.Substring(split + 1).TrimEnd('\r');
                    }
                }
            }

            return values;
        }

        private void Change(Action<Dictionary<string, string>> change)
        {
            var values = this.Read();
            change(values);
            File.WriteAllLines(this.file, values.Select(p => p.Key + "=" + p.Value), Utf8);
        }
    }
}
