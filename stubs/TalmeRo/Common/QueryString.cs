// Stand-in for the maker's framework (TalmeRo.Common): the name=value pairs of a URL's query
// (after '?' when there is one), looked up by name in any case; a missing name gives null. With
// EscapeAmpersandAndEquals, names and values are percent-decoded, so "%26" and "%3D" stand for '&' and '='.
using System;
using System.Collections.Generic;

namespace TalmeRo.Common
{
    public class QueryString
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public QueryString()
        {
        }

        public QueryString(string query)
        {
            Deserialize(query);
        }

        public bool EscapeAmpersandAndEquals { get; set; }

        public string this[string name] => values.TryGetValue(name, out var value) ? value : null;

        public void Deserialize(string query)
        {
            values.Clear();
            foreach (var pair in query.Substring(query.IndexOf('?') + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                values[Decode(name)] = Decode(value);
            }
        }

        private string Decode(string text) => EscapeAmpersandAndEquals ? Uri.UnescapeDataString(text) : text;
    }
}
