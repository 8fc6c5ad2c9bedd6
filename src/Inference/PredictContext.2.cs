/*
 * Builds the context that predictions are made from. It lexes the snapshot text from its start up
 * to the caret and writes each token through the model's normalizer into one string. While lexing,
 * it counts braces and parentheses opened on the last token's line and notes whether the most
 * recent string start used single quotes. The object also exposes the token buffer as an indexed
 * token source for the session context. Instances come only from CreateContext, because the
 * constructor is private.
 */
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPhp.Context.Tokens;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using System.Text;

namespace Renvilia.IntelliPHP.LanguageServer.Inference
{
    class PredictContext : IIntelliPhpSessionContext, ITokensSource
    {
        readonly string _source;
        readonly string _filePath;

        /// <summary>
        /// Normalized text of all code before the caret; CreateContext sets it together with the
        /// three fields that follow.
        /// </summary>
        public string Context;
        public int OpenBracesOnCurrentLine;
        public int OpenedParenthesesOnCurrentLine;
        public bool PreferSingleQuotedStrings;

        /// <summary>
        /// wordStart is stored as Suffix, the partial word already typed at the caret.
        /// </summary>
        private PredictContext(string source, TokensBuffer buffer, int tokenIndex, string wordStart, string filePath)
        {
            _source = source;
            TokensBuffer = buffer;
            CurrentTokenIndex = tokenIndex;
            Suffix = wordStart;
            _filePath = filePath;
        }

        public static PredictContext CreateContext(string source, TokensBuffer tokensBuffer,
                                                   int tokenIndex, string name, string filePath, ITextSnap snapshot,
                                                   int position, ITokenNormalizer normalizer)
        {
            // Only the snapshot is null-checked; the other arguments are stored or used as given.
            ArgumentNullException.ThrowIfNull(snapshot, "snapshot");

            // Only text before position is lexed, so nothing after the caret affects the context
            // or the counts.
            string text = snapshot.GetText(Renvilia.PHP.Text.Span.FromBounds(0, position));
            var sb = new StringBuilder();

            // Both counts are reset at each new line, so the final values cover only the line of
            // the last token. For example, a last line "foo(bar(" gives 2 parentheses, while ") {"
            // gives -1 parentheses and 1 brace.
            int braceCount = 0, parenthesesCount = 0;
            bool preferSingleQuotedStrings = false;

            using (var globalCode = new StringReader(text))
            {
                // Any exception during lexing or normalizing is swallowed, and whatever has been
                // built so far is kept as the context.
                try
                {
                    var lineBreakPositions = Renvilia.PHP.Text.LineBreaks.Create(text);
                    using var lexer = new Lexer(globalCode, Encoding.UTF8);
                    // Starting at -1 makes the first token always count as a new line, so the
                    // counters start at zero.
                    int prevTokenLineNumber = -1;
                    Tokens token;
                    while ((token = lexer.GetNextToken()) != Tokens.EOF)
                    {
                        // reset on newlines
                        int tokenLineNumber = TextUtils.GetLineFromPosition(lineBreakPositions, lexer.TokenSpan.Start);
                        if (prevTokenLineNumber != tokenLineNumber)
                        {
                            braceCount = 0;
                            parenthesesCount = 0;
                            prevTokenLineNumber = tokenLineNumber;
                        }

                        switch (token)
                        {
                            case Tokens.T_LPAREN:
                                parenthesesCount++;
                                break;
                            case Tokens.T_RPAREN:
                                parenthesesCount--;
                                break;
                            case Tokens.T_LBRACE:
                                braceCount++;
                                break;
                            case Tokens.T_RBRACE:
                                braceCount--;
                                break;
                            // The quote preference is never reset per line; the last string start
                            // anywhere before the caret decides it.
                            case Tokens.T_DOUBLE_QUOTES:
                                preferSingleQuotedStrings = false;
                                break;
                            case Tokens.T_SINGLE_QUOTES:
                                preferSingleQuotedStrings = true;
                                break;
                            case Tokens.T_START_HEREDOC:
                                // Slice(3) skips the "<<<", so a quoted label such as <<<'EOT'
                                // sets the preference, while <<<EOT or <<<"EOT" clears it.
                                preferSingleQuotedStrings = lexer.TokenTextSpan.Slice(3).TrimStart().StartsWith("'"); // after "<<<"
                                break;
                        }

                        // Every token, including the ones counted above, is appended to the
                        // context in normalized form.
                        normalizer.NormalizeToken(sb, token, lexer.TokenTextSpan);
                    }
                }
                catch { }
            }

            return new PredictContext(source, tokensBuffer, tokenIndex, name, filePath)
            {
                OpenBracesOnCurrentLine = braceCount,
                OpenedParenthesesOnCurrentLine = parenthesesCount,
                PreferSingleQuotedStrings = preferSingleQuotedStrings,
                Context = sb.ToString(),
            };
        }

        #region IIntelliPhpSessionContext Members

        /// <summary>
        /// Converts a buffer entry into a TokenValue; a token with an invalid span gets an empty
        /// value instead of text from the buffer.
        /// </summary>
        TokenValue ITokensSource.this[int index]
        {
            get
            {
                TokenInfo info = TokensBuffer[index];
                return new TokenValue
                {
                    Category = info.Category,
                    Line = info.Line,
                    Token = info.Token,
                    Value = info.Span.IsValid ? TokensBuffer.GetText(info.Span).AsSpan() : ReadOnlySpan<char>.Empty
                };
            }
        }

        public TokensBuffer TokensBuffer { get; }
        ITokensSource IIntelliPhpSessionContext.Tokens => this;
        public int CurrentTokenIndex { get; }
        public string Suffix { get; }
        /// <summary>
        /// No element is ever resolved; this context always reports null.
        /// </summary>
        ILangElement IIntelliPhpSessionContext.CurrentElement => null;

        #endregion
    }
}
