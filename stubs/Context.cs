/*
 * Stand-in for Renvilia.IntelliPhp.Context: the session context that predictions see, the filter
 * that refuses a cursor in the middle of a line outside brackets, and a validator that rejects a
 * prediction that does not fit the code before the cursor.
 */
using Renvilia.IntelliPhp.Context.Tokens;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.IntelliPhp.Context.Tokens
{
    public ref struct TokenValue
    {
        public TokenCategory Category;
        public int Line;
        public Renvilia.PHP.Syntax.Tokens Token;
        public ReadOnlySpan<char> Value;
    }

    public interface ITokensSource
    {
        TokenValue this[int index] { get; }
    }
}

namespace Renvilia.IntelliPhp.Context
{
    public interface IIntelliPhpSessionContext
    {
        ITokensSource Tokens { get; }

        /// <summary>Index of the token at the cursor.</summary>
        int CurrentTokenIndex { get; }

        /// <summary>The selected completion that replaces the token at the cursor, if any.</summary>
        string Suffix { get; }

        ILangElement? CurrentElement { get; }
    }

    public static class PredictionLocationFilter
    {
        /// <summary>
        /// True when code follows the cursor on its line and the cursor is not inside a bracket
        /// that the rest of the line closes: "foo(|)" is inside, "$a| = 1;" is in the middle.
        /// </summary>
        public static bool IsCursorInMiddleOfLineOutsideBraces(ReadOnlySpan<char> line, ReadOnlySpan<char> prefix)
        {
            var rest = line.Slice(Math.Min(prefix.Length, line.Length)).Trim();
            if (rest.IsEmpty)
            {
                return false;
            }
            int open = 0;
            foreach (var c in prefix)
            {
                if (c is '(' or '[' or '{') open++;
                else if (c is ')' or ']' or '}') open--;
            }
            return !(open > 0 && rest[0] is ')' or ']' or '}');
        }
    }
}

namespace Renvilia.IntelliPhp.Context.PredictionValidator
{
    public sealed class SimplePredictionValidator
    {
        readonly IIntelliPhpSessionContext _context;
        readonly string _prediction;
        readonly bool _allowUnbalancedBrackets;

        public SimplePredictionValidator(IIntelliPhpSessionContext context, string prediction, bool allowUnbalancedBrackets)
        {
            _context = context;
            _prediction = prediction;
            _allowUnbalancedBrackets = allowUnbalancedBrackets;
        }

        /// <summary>
        /// Rejects an empty prediction, one that closes a bracket not opened on the cursor's line
        /// before it, and one that starts with an operator or ";" right after an operator.
        /// </summary>
        public bool Validate(out string reason)
        {
            reason = string.Empty;
            var text = _prediction.Trim();
            if (text.Length == 0)
            {
                reason = "Rejected: empty prediction";
                return false;
            }

            // the token at the cursor is code before it unless a selected completion replaces it
            int index = _context.CurrentTokenIndex - (string.IsNullOrEmpty(_context.Suffix) ? 0 : 1);
            while (index >= 0 && _context.Tokens[index].Category is TokenCategory.WhiteSpace or TokenCategory.Comment) index--;
            if (index < 0)
            {
                return true;
            }
            var last = _context.Tokens[index];
            if (last.Category == TokenCategory.Operator && last.Token is not (Renvilia.PHP.Syntax.Tokens.T_PLUS_PLUS or Renvilia.PHP.Syntax.Tokens.T_MINUS_MINUS)
                && text[0] is ';' or ',' or ')' or ']' or '=' or '+' or '*' or '/' or '%' or '.' or '<' or '>' or '|' or '^' or '?' or ':')
            {
                reason = $"Rejected: '{text}' cannot follow '{last.Value.ToString()}'";
                return false;
            }

            if (!_allowUnbalancedBrackets)
            {
                int open = 0;
                for (int i = index, line = last.Line; i >= 0 && _context.Tokens[i].Line == line; i--)
                {
                    var token = _context.Tokens[i].Token;
                    if (token is Renvilia.PHP.Syntax.Tokens.T_LPAREN or Renvilia.PHP.Syntax.Tokens.T_LBRACKET) open++;
                    else if (token is Renvilia.PHP.Syntax.Tokens.T_RPAREN or Renvilia.PHP.Syntax.Tokens.T_RBRACKET) open--;
                }
                foreach (var c in text)
                {
                    if (c is '(' or '[') open++;
                    else if (c is ')' or ']' && --open < 0)
                    {
                        reason = $"Rejected: '{text}' closes a bracket that is not open";
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
