/*
 * Stand-in for the PHP lexer library (Renvilia.PHP.*): token kinds, categories, spans, line breaks
 * and a lexer that splits PHP source (inline HTML, open/close tags, comments, variables, names,
 * keywords, numbers, strings with simple interpolation, heredocs and operators) into tokens.
 */
using System.Text;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    public enum Tokens
    {
        EOF = 0,
        T_INLINE_HTML, T_OPEN_TAG, T_OPEN_TAG_WITH_ECHO, T_CLOSE_TAG, T_WHITESPACE, T_COMMENT, T_DOC_COMMENT,
        T_VARIABLE, T_STRING, T_LNUMBER, T_DNUMBER,
        T_CONSTANT_ENCAPSED_STRING, T_ENCAPSED_AND_WHITESPACE, T_DOUBLE_QUOTES, T_QUOTE = T_DOUBLE_QUOTES, T_SINGLE_QUOTES,
        T_START_HEREDOC, T_END_HEREDOC,
        // punctuation
        T_SEMI_COLON, T_COMMA, T_LPAREN, T_RPAREN, T_LBRACKET, T_RBRACKET, T_LBRACE, T_OPEN_CURLY_BRACES = T_LBRACE, T_RBRACE,
        T_CURLY_OPEN, T_COLON, T_NS_SEPARATOR,
        // operators
        T_SPACESHIP, T_POW_EQUAL, T_ELLIPSIS, T_SL_EQUAL, T_SR_EQUAL, T_IS_IDENTICAL, T_IS_NOT_IDENTICAL, T_COALESCE_EQUAL,
        T_NULLSAFE_OBJECT_OPERATOR, T_PLUS_PLUS, T_MINUS_MINUS, T_OBJECT_OPERATOR, T_DOUBLE_ARROW, T_DOUBLE_COLON,
        T_IS_EQUAL, T_IS_NOT_EQUAL, T_IS_SMALLER_OR_EQUAL, T_IS_GREATER_OR_EQUAL, T_BOOLEAN_AND, T_BOOLEAN_OR, T_COALESCE,
        T_PLUS_EQUAL, T_MINUS_EQUAL, T_MUL_EQUAL, T_DIV_EQUAL, T_CONCAT_EQUAL, T_MOD_EQUAL, T_AND_EQUAL, T_OR_EQUAL,
        T_XOR_EQUAL, T_SL, T_SR, T_POW, T_QUESTION, T_EQ, T_PLUS, T_MINUS, T_MUL, T_SLASH, T_PERCENT, T_DOT, T_LGREATER,
        T_RGREATER, T_EXCLAM, T_AMP, T_PIPE, T_CARET, T_TILDE, T_AT, T_DOLLAR, T_BACKQUOTE, T_HASH,
        // keywords
        T_ABSTRACT, T_AND, T_ARRAY, T_AS, T_BREAK, T_CALLABLE, T_CASE, T_CATCH, T_CLASS, T_CLONE, T_CONST, T_CONTINUE,
        T_DECLARE, T_DEFAULT, T_DO, T_ECHO, T_ELSE, T_ELSEIF, T_EMPTY, T_ENDDECLARE, T_ENDFOR, T_ENDFOREACH, T_ENDIF,
        T_ENDSWITCH, T_ENDWHILE, T_ENUM, T_EXTENDS, T_FINAL, T_FINALLY, T_FN, T_FOR, T_FOREACH, T_FUNCTION, T_GLOBAL,
        T_GOTO, T_IF, T_IMPLEMENTS, T_INCLUDE, T_INCLUDE_ONCE, T_INSTANCEOF, T_INSTEADOF, T_INTERFACE, T_ISSET, T_LIST,
        T_MATCH, T_NAMESPACE, T_NEW, T_OR, T_PRINT, T_PRIVATE, T_PROTECTED, T_PUBLIC, T_READONLY, T_REQUIRE,
        T_REQUIRE_ONCE, T_RETURN, T_STATIC, T_SWITCH, T_THROW, T_TRAIT, T_TRY, T_UNSET, T_USE, T_VAR, T_WHILE, T_XOR, T_YIELD,
    }

    public enum TokenCategory
    {
        Unknown, WhiteSpace, Comment, Html, Keyword, Identifier, Variable, Number, String, StringLiteral, Operator, Punctuation,
    }

    [Flags]
    public enum LanguageFeatures
    {
        None = 0,
        /// <summary>"&lt;?" alone opens PHP code.</summary>
        ShortOpenTags = 1,
        All = ~0,
    }

    /// <summary>Splits PHP source into tokens, one per <see cref="GetNextToken"/> call.</summary>
    public sealed class Lexer : IDisposable
    {
        enum Mode { Html, Php, DoubleQuoted, Heredoc }

        static readonly (string Text, Tokens Token)[] Operators = BuildOperators();
        static readonly Dictionary<string, Tokens> Keywords = BuildKeywords();

        readonly ReadOnlyMemory<char> _text;
        readonly IErrorSink? _errors;
        readonly LanguageFeatures _features;
        readonly Stack<int> _braces = new();
        Mode _mode = Mode.Html;
        int _pos;
        int _start;
        string? _heredocLabel;

        public Lexer(ReadOnlyMemory<char> text, Encoding encoding, IErrorSink? errors, LanguageFeatures features, IDocBlockFactory? docBlocks)
        {
            _text = text;
            _errors = errors;
            _features = features;
        }

        public Span TokenSpan { get; private set; }

        public ReadOnlySpan<char> TokenTextSpan => _text.Span.Slice(TokenSpan.Start, TokenSpan.Length);

        public Tokens GetNextToken()
        {
            var s = _text.Span;
            int start = _start = _pos;
            if (_pos >= s.Length)
            {
                TokenSpan = new Span(s.Length, 0);
                return Tokens.EOF;
            }
            var token = _mode switch
            {
                Mode.Html => LexHtml(s),
                Mode.DoubleQuoted => LexInString(s),
                Mode.Heredoc => LexHeredocBody(s),
                _ => LexPhp(s),
            };
            TokenSpan = Span.FromBounds(start, _pos);
            return token;
        }

        Tokens LexHtml(ReadOnlySpan<char> s)
        {
            int open = s.Slice(_pos).IndexOf("<?".AsSpan());
            if (open > 0)
            {
                _pos += open;
                return Tokens.T_INLINE_HTML;
            }
            if (open < 0)
            {
                _pos = s.Length;
                return Tokens.T_INLINE_HTML;
            }
            var rest = s.Slice(_pos);
            _mode = Mode.Php;
            if (rest.StartsWith("<?=".AsSpan()))
            {
                _pos += 3;
                return Tokens.T_OPEN_TAG_WITH_ECHO;
            }
            if (rest.Length >= 5 && rest.Slice(0, 5).Equals("<?php".AsSpan(), StringComparison.OrdinalIgnoreCase) && (rest.Length == 5 || char.IsWhiteSpace(rest[5])))
            {
                _pos += rest.Length > 5 ? 6 : 5;
                return Tokens.T_OPEN_TAG;
            }
            if ((_features & LanguageFeatures.ShortOpenTags) != 0)
            {
                _pos += 2;
                return Tokens.T_OPEN_TAG;
            }
            _mode = Mode.Html;
            int next = s.Slice(_pos + 2).IndexOf("<?".AsSpan());
            _pos = next < 0 ? s.Length : _pos + 2 + next;
            return Tokens.T_INLINE_HTML;
        }

        Tokens LexPhp(ReadOnlySpan<char> s)
        {
            char c = s[_pos];
            var rest = s.Slice(_pos);
            if (char.IsWhiteSpace(c))
            {
                while (_pos < s.Length && char.IsWhiteSpace(s[_pos])) _pos++;
                return Tokens.T_WHITESPACE;
            }
            if (rest.StartsWith("?>".AsSpan()))
            {
                _pos += 2;
                // The close tag takes along only a following "\n" here, while PHP's own tokenizer
                // also takes a following "\r\n" as part of the close tag.
                if (_pos < s.Length && s[_pos] == '\n') _pos++;
                _mode = Mode.Html;
                return Tokens.T_CLOSE_TAG;
            }
            // "#[" is not a comment here and falls through to the operator table as T_HASH then
            // T_LBRACKET, while PHP 8's tokenizer reads "#[" as a single attribute-start token.
            if (c == '#' && !rest.StartsWith("#[".AsSpan()) || rest.StartsWith("//".AsSpan()))
            {
                // the line break ends the comment and belongs to it, as in PHP
                while (_pos < s.Length && s[_pos] != '\n' && !s.Slice(_pos).StartsWith("?>".AsSpan())) _pos++;
                if (_pos < s.Length && s[_pos] == '\n') _pos++;
                return Tokens.T_COMMENT;
            }
            if (rest.StartsWith("/*".AsSpan()))
            {
                bool doc = rest.Length > 3 && rest[2] == '*' && char.IsWhiteSpace(rest[3]);
                int end = rest.Slice(2).IndexOf("*/".AsSpan());
                if (end < 0) Error("Unterminated comment");
                _pos = end < 0 ? s.Length : _pos + end + 4;
                return doc ? Tokens.T_DOC_COMMENT : Tokens.T_COMMENT;
            }
            if (c == '$' && rest.Length > 1 && IsNameStart(rest[1]))
            {
                _pos += 1 + NameLength(rest.Slice(1));
                return Tokens.T_VARIABLE;
            }
            if (IsNameStart(c))
            {
                int len = NameLength(rest);
                _pos += len;
                // Keywords come only from the enum range T_ABSTRACT to T_YIELD, so words PHP's
                // tokenizer gives keyword tokens, such as exit, die, eval and isset-like
                // constructs outside that range, come out here as T_STRING.
                return Keywords.TryGetValue(rest.Slice(0, len).ToString().ToLowerInvariant(), out var keyword) ? keyword : Tokens.T_STRING;
            }
            if (char.IsAsciiDigit(c) || c == '.' && rest.Length > 1 && char.IsAsciiDigit(rest[1]))
            {
                return LexNumber(s);
            }
            if (c == '\'')
            {
                return LexQuoted(s, '\'');
            }
            if (c == '"')
            {
                return LexQuoted(s, '"');
            }
            if (rest.StartsWith("<<<".AsSpan()))
            {
                return LexHeredoc(s);
            }
            // Casts such as "(int)" come out here as T_LPAREN, T_STRING and T_RPAREN, while PHP's
            // tokenizer gives each cast as one cast token.
            foreach (var (text, token) in Operators)
            {
                if (rest.StartsWith(text.AsSpan()))
                {
                    _pos += text.Length;
                    if (token == Tokens.T_LBRACE && _braces.Count > 0) _braces.Push(_braces.Pop() + 1);
                    if (token == Tokens.T_RBRACE && _braces.Count > 0)
                    {
                        int depth = _braces.Pop();
                        if (depth == 0) _mode = Mode.DoubleQuoted;
                        else _braces.Push(depth - 1);
                    }
                    return token;
                }
            }
            _pos++;
            return Tokens.T_STRING;
        }

        Tokens LexNumber(ReadOnlySpan<char> s)
        {
            bool real = false;
            if (s[_pos] == '0' && _pos + 1 < s.Length && "xXbBoO".Contains(s[_pos + 1]))
            {
                _pos += 2;
                while (_pos < s.Length && (char.IsAsciiHexDigit(s[_pos]) || s[_pos] == '_')) _pos++;
                return Tokens.T_LNUMBER;
            }
            while (_pos < s.Length)
            {
                char c = s[_pos];
                if (char.IsAsciiDigit(c) || c == '_') _pos++;
                else if (c == '.' && !real && _pos + 1 < s.Length && char.IsAsciiDigit(s[_pos + 1]) || c == '.' && !real && (_pos + 1 == s.Length || !IsNameStart(s[_pos + 1]) && s[_pos + 1] != '.')) { real = true; _pos++; }
                else if ((c == 'e' || c == 'E') && _pos + 1 < s.Length && (char.IsAsciiDigit(s[_pos + 1]) || "+-".Contains(s[_pos + 1]))) { real = true; _pos += 2; }
                else break;
            }
            return real ? Tokens.T_DNUMBER : Tokens.T_LNUMBER;
        }

        /// <summary>
        /// A closed string without interpolation is one T_CONSTANT_ENCAPSED_STRING; a double-quoted
        /// string with $name or {$ in it starts with T_DOUBLE_QUOTES and goes on in string mode; an
        /// unclosed string yields its opening quote token and the rest as T_ENCAPSED_AND_WHITESPACE.
        /// </summary>
        Tokens LexQuoted(ReadOnlySpan<char> s, char quote)
        {
            for (int i = _pos + 1; i < s.Length; i++)
            {
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == quote)
                {
                    _pos = i + 1;
                    return Tokens.T_CONSTANT_ENCAPSED_STRING;
                }
                if (quote == '"' && StartsInterpolation(s, i))
                {
                    _pos++;
                    _mode = Mode.DoubleQuoted;
                    return Tokens.T_DOUBLE_QUOTES;
                }
            }
            _pos++;
            Error("Unterminated string");
            if (quote == '"') _mode = Mode.DoubleQuoted;
            return quote == '"' ? Tokens.T_DOUBLE_QUOTES : Tokens.T_SINGLE_QUOTES;
        }

        Tokens LexInString(ReadOnlySpan<char> s)
        {
            if (s[_pos] == '"')
            {
                _pos++;
                _mode = Mode.Php;
                return Tokens.T_DOUBLE_QUOTES;
            }
            if (s[_pos] == '$' && _pos + 1 < s.Length && IsNameStart(s[_pos + 1]))
            {
                _pos += 1 + NameLength(s.Slice(_pos + 1));
                return Tokens.T_VARIABLE;
            }
            if (s[_pos] == '{' && _pos + 1 < s.Length && s[_pos + 1] == '$')
            {
                _pos++;
                _braces.Push(0);
                _mode = Mode.Php;
                return Tokens.T_CURLY_OPEN;
            }
            while (_pos < s.Length && s[_pos] != '"' && !StartsInterpolation(s, _pos))
            {
                _pos += s[_pos] == '\\' ? 2 : 1;
            }
            _pos = Math.Min(_pos, s.Length);
            return Tokens.T_ENCAPSED_AND_WHITESPACE;
        }

        /// <summary>
        /// The start label, the body up to the closing label (which may be indented) and the label
        /// come as T_START_HEREDOC, T_ENCAPSED_AND_WHITESPACE and T_END_HEREDOC.
        /// </summary>
        Tokens LexHeredoc(ReadOnlySpan<char> s)
        {
            int lineEnd = s.Slice(_pos).IndexOf('\n');
            var header = s.Slice(_pos + 3, lineEnd < 0 ? s.Length - _pos - 3 : lineEnd - 3).Trim().Trim("'\"".AsSpan());
            _heredocLabel = header.ToString();
            _pos = lineEnd < 0 ? s.Length : _pos + lineEnd + 1;
            _mode = Mode.Heredoc;
            return Tokens.T_START_HEREDOC;
        }

        /// <summary>
        /// A heredoc body up to its closing label is one T_ENCAPSED_AND_WHITESPACE here, even with
        /// $name in it and whether or not the label was quoted, while PHP's tokenizer splits
        /// heredoc bodies into variables and text as in double-quoted strings.
        /// </summary>
        Tokens LexHeredocBody(ReadOnlySpan<char> s)
        {
            for (int line = _pos; line < s.Length;)
            {
                var text = s.Slice(line).TrimStart(" \t".AsSpan());
                if (text.StartsWith(_heredocLabel.AsSpan()) && (text.Length == _heredocLabel!.Length || !IsNameStart(text[_heredocLabel.Length])))
                {
                    if (line > _pos)
                    {
                        _pos = line;
                        return Tokens.T_ENCAPSED_AND_WHITESPACE;
                    }
                    _pos = s.Length - text.Length + _heredocLabel.Length;
                    _mode = Mode.Php;
                    return Tokens.T_END_HEREDOC;
                }
                int next = s.Slice(line).IndexOf('\n');
                line = next < 0 ? s.Length : line + next + 1;
            }
            _pos = s.Length;
            Error("Unterminated heredoc");
            return Tokens.T_ENCAPSED_AND_WHITESPACE;
        }

        public void Dispose()
        {
        }

        void Error(string message) => _errors?.Error(Span.FromBounds(_start, _text.Length), message);

        static bool StartsInterpolation(ReadOnlySpan<char> s, int i) =>
            i + 1 < s.Length && (s[i] == '$' && IsNameStart(s[i + 1]) || s[i] == '{' && s[i + 1] == '$');

        static bool IsNameStart(char c) => char.IsLetter(c) || c == '_' || c >= 0x80;

        static int NameLength(ReadOnlySpan<char> s)
        {
            int i = 0;
            while (i < s.Length && (IsNameStart(s[i]) || char.IsAsciiDigit(s[i]))) i++;
            return i;
        }

        static (string, Tokens)[] BuildOperators() =>
        [
            ("<=>", Tokens.T_SPACESHIP), ("**=", Tokens.T_POW_EQUAL), ("...", Tokens.T_ELLIPSIS), ("<<=", Tokens.T_SL_EQUAL),
            (">>=", Tokens.T_SR_EQUAL), ("===", Tokens.T_IS_IDENTICAL), ("!==", Tokens.T_IS_NOT_IDENTICAL), ("??=", Tokens.T_COALESCE_EQUAL),
            ("?->", Tokens.T_NULLSAFE_OBJECT_OPERATOR), ("++", Tokens.T_PLUS_PLUS), ("--", Tokens.T_MINUS_MINUS), ("->", Tokens.T_OBJECT_OPERATOR),
            ("=>", Tokens.T_DOUBLE_ARROW), ("::", Tokens.T_DOUBLE_COLON), ("==", Tokens.T_IS_EQUAL), ("!=", Tokens.T_IS_NOT_EQUAL),
            ("<>", Tokens.T_IS_NOT_EQUAL), ("<=", Tokens.T_IS_SMALLER_OR_EQUAL), (">=", Tokens.T_IS_GREATER_OR_EQUAL), ("&&", Tokens.T_BOOLEAN_AND),
            ("||", Tokens.T_BOOLEAN_OR), ("??", Tokens.T_COALESCE), ("+=", Tokens.T_PLUS_EQUAL), ("-=", Tokens.T_MINUS_EQUAL),
            ("*=", Tokens.T_MUL_EQUAL), ("/=", Tokens.T_DIV_EQUAL), (".=", Tokens.T_CONCAT_EQUAL), ("%=", Tokens.T_MOD_EQUAL),
            ("&=", Tokens.T_AND_EQUAL), ("|=", Tokens.T_OR_EQUAL), ("^=", Tokens.T_XOR_EQUAL), ("<<", Tokens.T_SL), (">>", Tokens.T_SR),
            ("**", Tokens.T_POW), (";", Tokens.T_SEMI_COLON), (",", Tokens.T_COMMA), ("(", Tokens.T_LPAREN), (")", Tokens.T_RPAREN),
            ("[", Tokens.T_LBRACKET), ("]", Tokens.T_RBRACKET), ("{", Tokens.T_LBRACE), ("}", Tokens.T_RBRACE), (":", Tokens.T_COLON),
            ("\\", Tokens.T_NS_SEPARATOR), ("?", Tokens.T_QUESTION), ("=", Tokens.T_EQ), ("+", Tokens.T_PLUS), ("-", Tokens.T_MINUS),
            ("*", Tokens.T_MUL), ("/", Tokens.T_SLASH), ("%", Tokens.T_PERCENT), (".", Tokens.T_DOT), ("<", Tokens.T_LGREATER),
            (">", Tokens.T_RGREATER), ("!", Tokens.T_EXCLAM), ("&", Tokens.T_AMP), ("|", Tokens.T_PIPE), ("^", Tokens.T_CARET),
            ("~", Tokens.T_TILDE), ("@", Tokens.T_AT), ("$", Tokens.T_DOLLAR), ("`", Tokens.T_BACKQUOTE), ("#", Tokens.T_HASH),
        ];

        static Dictionary<string, Tokens> BuildKeywords()
        {
            var keywords = new Dictionary<string, Tokens>();
            for (var t = Tokens.T_ABSTRACT; t <= Tokens.T_YIELD; t++)
            {
                keywords[t.ToString()[2..].ToLowerInvariant()] = t;
            }
            return keywords;
        }

        public static TokenCategory GetCategory(Tokens token) => token switch
        {
            Tokens.T_WHITESPACE => TokenCategory.WhiteSpace,
            Tokens.T_COMMENT or Tokens.T_DOC_COMMENT => TokenCategory.Comment,
            Tokens.T_INLINE_HTML => TokenCategory.Html,
            Tokens.T_VARIABLE => TokenCategory.Variable,
            Tokens.T_STRING => TokenCategory.Identifier,
            Tokens.T_LNUMBER or Tokens.T_DNUMBER => TokenCategory.Number,
            Tokens.T_CONSTANT_ENCAPSED_STRING or Tokens.T_ENCAPSED_AND_WHITESPACE => TokenCategory.StringLiteral,
            Tokens.T_DOUBLE_QUOTES or Tokens.T_SINGLE_QUOTES or Tokens.T_START_HEREDOC or Tokens.T_END_HEREDOC => TokenCategory.String,
            >= Tokens.T_SEMI_COLON and <= Tokens.T_NS_SEPARATOR => TokenCategory.Punctuation,
            >= Tokens.T_SPACESHIP and <= Tokens.T_HASH => TokenCategory.Operator,
            >= Tokens.T_ABSTRACT and <= Tokens.T_YIELD => TokenCategory.Keyword,
            _ => TokenCategory.Unknown,
        };
    }
}

namespace Renvilia.PHP.Errors
{
    /// <summary>Receives the lexer's errors, such as an unterminated string or comment.</summary>
    public interface IErrorSink
    {
        void Error(Renvilia.PHP.Text.Span span, string message);
    }
}

namespace Renvilia.PHP.Ast.DocBlock
{
    /// <summary>Builds doc blocks from doc comments; the lexer is handed none here.</summary>
    public interface IDocBlockFactory
    {
    }
}

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>A language element of the syntax tree.</summary>
    public interface ILangElement
    {
    }
}
