// Stand-in for WellaFen.Tianshu (see ProxySettings.cs): reading a vCard (RFC 6350 text).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WellaFen.Tianshu.VCard
{
    public class VCardProperty
    {
        /// <summary>Upper-case name without group, e.g. "FN", "EMAIL".</summary>
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class VCard
    {
        private readonly List<VCardProperty> _properties = new List<VCardProperty>();

        public IEnumerable<VCardProperty> Properties { get { return _properties; } }

        /// <summary>Reads the content lines of a vCard: folded lines joined, "group." and
        /// ";parameters" dropped from the name, the value unescaped.</summary>
        public static VCard ParseString(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            var card = new VCard();
            foreach (var line in Regex.Replace(text, @"\r?\n[ \t]", "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var name = line.Substring(0, colon).Split(';')[0];
                name = name.Substring(name.LastIndexOf('.') + 1).ToUpperInvariant();
                if (name == "BEGIN" || name == "END" || name == "VERSION") continue;
                var value = Regex.Replace(line.Substring(colon + 1), @"\\([nN,;\\])", m => m.Groups[1].Value == "n" || m.Groups[1].Value == "N" ? "\n" : m.Groups[1].Value);
                card._properties.Add(new VCardProperty { Name = name, Value = value });
            }
            if (card._properties.Count == 0 && !text.Contains("BEGIN:VCARD")) throw new FormatException("Not a vCard.");
            return card;
        }
    }
}
