/*
 * Builds the prediction context from the document text before the caret. A PHP lexer walks that
 * prefix, and each token is normalized into the Context string. Along the way it keeps counts of
 * parentheses and braces that reset on every new line, and the quote style of the latest string.
 * The instance also exposes the token buffer as a token source for the session. If lexing fails,
 * the result holds whatever was gathered before the failure.
 */
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.Context.Tokens;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using System.Text;

namespace Renvilia.IntelliPHP.LanguageServer.Inference;

/// <summary>
/// Represents a context used in LS protocol.
/// </summary>
internal class PredictContext : IIntelliPhpSessionContext, ITokensSource
{
	/// <summary>
	/// Open braces (<c>{</c>) on current line.
	/// </summary>
	public int OpenBracesOnCurrentLine;

	/// <summary>
	/// Count of open parentheses (<c>(</c>) on current line.
	/// </summary>
	public int OpenedParenthesesOnCurrentLine;

	/// <summary>
	/// Whether we should prefer single quoted strings instead of default double quoted.
	/// </summary>
	public bool PreferSingleQuotedStrings;

	/// <summary>
	/// Holds the context argument of CreateContext.
	/// </summary>
	private readonly string _innerContext;
	/// <summary>
	/// Holds the suffix argument of CreateContext.
	/// </summary>
	private readonly string _suffix;

	/// <summary>
	/// Normalized context (encoded as a sequence of words).
	/// </summary>
	public string Context;

	/// <summary>
	/// Builds a TokenValue from the buffered token; Value is left at its default when the token's
	/// span is invalid.
	/// </summary>
	TokenValue ITokensSource.this[int index]
	{
		get
		{
			TokenInfo tokenInfo = TokensBuffer[index];

			return new TokenValue
			{
				Category = tokenInfo.Category,
				Line = tokenInfo.Line,
				Token = tokenInfo.Token,
				Value = tokenInfo.Span.IsValid ? TokensBuffer.GetText(tokenInfo.Span).AsSpan() : default
			};
		}
	}

	/// <summary>
	/// Token buffer.
	/// </summary>
	public TokensBuffer TokensBuffer { get; }

	/// <summary>
	/// Tokens source.
	/// </summary>
	ITokensSource IIntelliPhpSessionContext.Tokens => this;

	/// <summary>
	/// Index of the token wherein we are.
	/// </summary>
	public int CurrentTokenIndex { get; }

	/// <summary>
	/// Text that is appended to the context before prediction and prepended to the resulting suggestions.
	/// </summary>
	/// <remarks>
	/// This is processed by <see cref="PredictContextExtensions.WithSuffix(PredictContext, out string)"/>
	/// which returns the suffix as output parameter, and the string to pass to prediction as a result.
	/// </remarks>
	public string Suffix { get; }
	/// <summary>
	/// Returns null, so there is no current element for the session.
	/// </summary>
	ILangElement? IIntelliPhpSessionContext.CurrentElement => null;

	/// <summary>
	/// Initializes new instance of <see cref="PredictContext"/>.
	/// </summary>
	/// <param name="previousContext">Previous unprocessed context that's passed to caret prediction, usually the part before caret.</param>
	/// <param name="tokensBuffer">Token buffer.</param>
	/// <param name="currentTokenIndex">Index of the token wherein we are.</param>
	/// <param name="nextContext">Next unprocessed context (after caret).</param>
	/// <param name="suffix">Additional suffix after cursor that we want to use.</param>
	private PredictContext(string previousContext, TokensBuffer tokensBuffer, int currentTokenIndex, string nextContext, string suffix)
	{
		_innerContext = previousContext;
		TokensBuffer = tokensBuffer;
		CurrentTokenIndex = currentTokenIndex;
		// Suffix receives the after-caret text (originalContext in CreateContext), while the
		// separate suffix argument is stored only in _suffix.
		Suffix = nextContext;
		_suffix = suffix;
	}

	public static PredictContext CreateContext(
		string context, TokensBuffer tokensBuffer, int currentTokenIndex, string originalContext, string suffix, ITextSnap snapshot, int position, ITokenNormalizer tokenNormalizer)
	{
		// Only the snapshot is checked; the position must lie within the snapshot text or Slice
		// throws.
		if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

		// Get the text of the document up to the position.
		ReadOnlyMemory<char> text = snapshot.GetText().AsMemory().Slice(0, position);

		// Normalized context.
		var sb = new StringBuilder();

		// Opened parenthesised and braces counter
		int openBracesCount = 0;
		int openParentheses = 0;
		bool preferSingleQuotedStr = false;

		try
		{
			// Line breaks are computed over the same prefix the lexer reads, so token positions
			// map onto the right lines.
			var lineBreaks = LineBreaks.Create(text.Span);

			using (var lexer = new Lexer(
				text, // No allocations
				System.Text.Encoding.UTF8,
				null,
				LanguageFeatures.All,
				null))
			{
				// Starting at -1 makes the first token count as a new line.
				int lastLine = -1;
				Tokens token;

				while ((token = lexer.GetNextToken()) != Tokens.EOF)
				{
					var line = lineBreaks.GetLineFromPosition(lexer.TokenSpan.Start);

					// Resetting here keeps only the last line that had a token. If the caret line
					// holds no tokens yet, the counts come from the line before it.
					if (lastLine != line)
					{
						// New line
						lastLine = line;
						openBracesCount = 0;
						openParentheses = 0;
					}

					switch (token)
					{
						// Counts can go negative: a line holding only ")" gives -1.
						case Tokens.T_LPAREN: openParentheses++; break;
						case Tokens.T_RPAREN: openParentheses--; break;
						case Tokens.T_LBRACE: openBracesCount++; break;
						case Tokens.T_RBRACE: openBracesCount--; break;

						// The preference follows the most recent string: a double-quoted string
						// after single-quoted ones sets it back to false.
						case Tokens.T_DOUBLE_QUOTES: // Last string declaration was with double quotes
						{
							preferSingleQuotedStr = false;
							break;
						}
						case Tokens.T_SINGLE_QUOTES: // Last string declaration was with single quotes
						{
							preferSingleQuotedStr = true;
							break;
						}
						case Tokens.T_CONSTANT_ENCAPSED_STRING:
						{
							// A complete string literal counts as single-quoted only if its text
							// starts with an apostrophe.
							preferSingleQuotedStr = lexer.TokenTextSpan.StartsWith("'".AsSpan());
							break;
						}
						default: break;
					}

					// Every token is normalized, including the brackets and quotes counted above.
					tokenNormalizer.NormalizeToken(sb, token, lexer.TokenTextSpan);
				}
			}
		}
		catch
		{
			// Use whatever was collected so far.
		}

		// This is also reached after a swallowed lexing error, so the counts and Context then
		// cover only the tokens read before it.
		return new PredictContext(context, tokensBuffer, currentTokenIndex, originalContext, suffix)
		{
			OpenBracesOnCurrentLine = openBracesCount,
			OpenedParenthesesOnCurrentLine = openParentheses,
			PreferSingleQuotedStrings = preferSingleQuotedStr,
			Context = sb.ToString()
		};
	}
}
