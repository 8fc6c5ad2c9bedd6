/*
 * Converts a predicted token sequence into a snippet. Known tokens become literal text, and each
 * unknown-literal token becomes a placeholder, counted through the out parameter. A quoted unknown
 * literal keeps its quote characters around an empty placeholder.
 */
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.Text.Snippets;

namespace Renvilia.IntelliPHP.LanguageServer.Inference;

/// <summary>
/// Provides means of conversion from <see cref="IPredictionTokens"/> to <see cref="SnippetDefinition"/>.
/// </summary>
internal static class PredictionTokensExtensions
{
    /// <summary>
    /// Converts given prediction to snippet definition.
    /// </summary>
    /// <param name="prediction">Prediction instance which we want to use to generate a snippet text.</param>
    /// <param name="snippetsCount">Count of placeholders in the snippet.</param>
    /// <returns>Snippet definition.</returns>
    /// <exception cref="ArgumentNullException">When prediction is null.</exception>
    public static SnippetDefinition AsSnippet(this IPredictionTokens prediction, out int snippetsCount)
    {
        if (prediction == null) throw new ArgumentNullException(nameof(prediction));

        snippetsCount = 0;

        using (var builder = new SnippetBuilder())
        {
            for (int i = 0; i < prediction.Count; i++)
            {
                var predictionToken = prediction[i];

                var text = predictionToken.Text;

                if (predictionToken.UnknownLiteral)
                {
                    snippetsCount++;

                    // Keep the leading space of the unknown literal outside of the placeholder
                    if (text.Length > 0 && text[0] == ' ')
                    {
                        // Keeps the space outside the placeholder so that only the literal is
                        // selected: " $x" gives " " and then a placeholder "$x".
                        builder.Add(" ");
                        text = text[1..];
                    }

                    // Only the first character is inspected: "'abc'" becomes ' + empty placeholder
                    // + ', and its contents are dropped.
                    var quote = GetQuote(text);

                    if (quote != null)
                    {
                        builder.Add(quote.Value.ToString());
                        builder.AddPlaceholder();
                        builder.Add(quote.Value.ToString());
                    }
                    else
                    {
                        // The unknown literal's text becomes the placeholder's default value.
                        builder.AddPlaceholder(text);
                    }
                }
                else
                {
                    builder.Add(text);
                }
            }

            // Build runs before the builder is disposed by the using block.
            return builder.Build();
        }
    }

    /// <summary>
    /// Returns the first character when it is a single or double quote, and null for an empty or
    /// unquoted string.
    /// </summary>
    private static char? GetQuote(string str)
    {
        if (str.Length > 0)
        {
            var ch = str[0];

            if (ch == '\'' || ch == '\"')
            {
                return ch;
            }
        }

        return null;
    }
}
