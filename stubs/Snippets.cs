/*
 * Stand-in for Renvilia.Text.Snippets: builds a snippet from literal text and numbered
 * placeholders, and renders it as plain text or as TextMate snippet text ($1, ${1:default}).
 */
using System.Text;

namespace Renvilia.Text.Snippets
{
    public sealed class SnippetBuilder : IDisposable
    {
        readonly List<(string Text, bool IsPlaceholder)> _parts = new();

        public void Add(string text) => _parts.Add((text, false));

        public void AddPlaceholder(string defaultText = "") => _parts.Add((defaultText, true));

        public SnippetDefinition Build() => new SnippetDefinition(_parts.ToArray());

        public void Dispose() => _parts.Clear();
    }

    public sealed class SnippetDefinition
    {
        readonly (string Text, bool IsPlaceholder)[] _parts;

        internal SnippetDefinition((string, bool)[] parts) => _parts = parts;

        /// <summary>The literal text, with the placeholders' default text when <paramref name="included"/> is true.</summary>
        public string GetPlainText(bool included)
        {
            var sb = new StringBuilder();
            foreach (var (text, isPlaceholder) in _parts)
            {
                if (!isPlaceholder || included) sb.Append(text);
            }
            return sb.ToString();
        }

        /// <summary>Literal text with "$", "}" and "\" escaped; placeholders numbered from 1.</summary>
        public string GetTextMateSnippet()
        {
            var sb = new StringBuilder();
            int number = 0;
            foreach (var (text, isPlaceholder) in _parts)
            {
                var escaped = text.Replace("\\", "\\\\").Replace("$", "\\$").Replace("}", "\\}");
                if (!isPlaceholder) sb.Append(escaped);
                else if (text.Length == 0) sb.Append('$').Append(++number);
                else sb.Append("${").Append(++number).Append(':').Append(escaped).Append('}');
            }
            return sb.ToString();
        }
    }
}
