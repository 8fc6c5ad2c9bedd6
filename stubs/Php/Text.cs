/*
 * Stand-in for the PHP text and snapshot libraries (Renvilia.PHP.Text, Renvilia.Text.Snapshot,
 * Renvilia.PHP.CodeSense.Parser): spans, line breaks, an immutable text snapshot with line and
 * column mapping, and a token buffer that lexes a snapshot and finds the token at an offset.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.PHP.Text
{
    public readonly struct Span
    {
        public Span(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
        public int End => Start + Length;
        public bool IsValid => Start >= 0 && Length >= 0;

        public static Span FromBounds(int start, int end) => new Span(start, end - start);

        public override string ToString() => $"[{Start}..{End})";
    }

    /// <summary>Start offsets of the lines of a text; a line ends after its "\n", "\r\n" or "\r".</summary>
    public sealed class LineBreaks
    {
        readonly List<int> _starts;

        LineBreaks(List<int> starts) => _starts = starts;

        public int LinesCount => _starts.Count;

        public int GetLineStart(int line) => _starts[line];

        public static LineBreaks Create(ReadOnlySpan<char> text)
        {
            var starts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                if (text[i] == '\n' || text[i] == '\r') starts.Add(i + 1);
            }
            return new LineBreaks(starts);
        }

        public int GetLineFromPosition(int position)
        {
            int index = _starts.BinarySearch(position);
            return index >= 0 ? index : ~index - 1;
        }
    }
}

namespace Renvilia.Text.Snapshot
{
    /// <summary>An immutable text with its lines; a line's span includes its line break.</summary>
    public interface ITextSnap
    {
        int Count { get; }
        int TextLength { get; }
        string GetText();
        string GetText(Span span);
        Span GetLineSpan(int line);
        void GetLineColumnFromPosition(int position, out int line, out int column);
    }

    public sealed class TextSnap : ITextSnap
    {
        readonly string _text;
        readonly LineBreaks _lines;

        public TextSnap(string text)
        {
            _text = text;
            _lines = LineBreaks.Create(text);
        }

        public int Count => _lines.LinesCount;
        public int TextLength => _text.Length;
        public string GetText() => _text;
        public string GetText(Span span) => _text.Substring(span.Start, span.Length);

        public Span GetLineSpan(int line) =>
            Span.FromBounds(_lines.GetLineStart(line), line + 1 < Count ? _lines.GetLineStart(line + 1) : _text.Length);

        public void GetLineColumnFromPosition(int position, out int line, out int column)
        {
            line = _lines.GetLineFromPosition(position);
            column = position - _lines.GetLineStart(line);
        }
    }
}

namespace Renvilia.PHP.LSP.Text
{
    public static class TextSnapExtensions
    {
        public static ReadOnlySpan<char> GetTextAsSpan(this ITextSnap snapshot, Span span) =>
            snapshot.GetText().AsSpan(span.Start, span.Length);
    }
}

namespace Renvilia.PHP.CodeSense.Parser
{
    public readonly struct TokenInfo
    {
        public TokenInfo(Tokens token, Span span, int line)
        {
            Token = token;
            Span = span;
            Line = line;
        }

        public Tokens Token { get; }
        public Span Span { get; }
        public int Line { get; }
        public TokenCategory Category => Lexer.GetCategory(Token);
        public bool IsWhitespace => Category == TokenCategory.WhiteSpace;
        public bool IsComment => Category == TokenCategory.Comment;
    }

    /// <summary>
    /// The tokens of a snapshot, ending with an EOF token. They are lexed on first use and again
    /// after <see cref="Invalidate"/>.
    /// </summary>
    public sealed class TokensBuffer
    {
        readonly LanguageFeatures _features;
        ITextSnap _snapshot;
        List<TokenInfo>? _tokens;

        public TokensBuffer(ITextSnap snapshot, LanguageFeatures features)
        {
            _snapshot = snapshot;
            _features = features;
        }

        List<TokenInfo> All => _tokens ??= Lex(_snapshot, _features);

        public int Count => All.Count;

        public TokenInfo this[int index] => All[index];

        public string GetText(Span span) => _snapshot.GetText(span);

        /// <summary>
        /// Index of the token that holds the offset; at the end of the text, the last token before
        /// EOF (the one being typed), so EOF is found only in an empty text.
        /// </summary>
        public int FindTokenAt(int position)
        {
            var tokens = All;
            int lo = 0, hi = tokens.Count - 2;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (tokens[mid].Span.End <= position) lo = mid + 1;
                else if (tokens[mid].Span.Start > position) hi = mid - 1;
                else return mid;
            }
            return Math.Max(0, tokens.Count - 2);
        }

        /// <summary>Drops the tokens from the edited position on; they are lexed again from the new text.</summary>
        public void Invalidate(int position, ITextSnap snapshot)
        {
            _snapshot = snapshot;
            _tokens = null;
        }

        static List<TokenInfo> Lex(ITextSnap snapshot, LanguageFeatures features)
        {
            var text = snapshot.GetText();
            var lines = LineBreaks.Create(text);
            var tokens = new List<TokenInfo>();
            using var lexer = new Lexer(text.AsMemory(), System.Text.Encoding.UTF8, null, features, null);
            Tokens token;
            do
            {
                token = lexer.GetNextToken();
                tokens.Add(new TokenInfo(token, lexer.TokenSpan, lines.GetLineFromPosition(lexer.TokenSpan.Start)));
            }
            while (token != Tokens.EOF);
            return tokens;
        }
    }
}
