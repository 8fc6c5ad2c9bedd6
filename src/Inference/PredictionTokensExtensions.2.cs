/*
 * Turns a prediction's tokens into a snippet. Known tokens become literal text, and each unknown
 * literal becomes a placeholder, counted in snippetsCount.
 */
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.Text.Snippets;

namespace Renvilia.IntelliPHP.LanguageServer.Inference
{
    static class PredictionTokensExtensions
    {
        public static SnippetDefinition AsSnippet(this IPredictionTokens prediction, out int snippetsCount)
        {
            if (prediction == null) throw new ArgumentNullException(nameof(prediction));

            snippetsCount = 0;
            using (SnippetBuilder sb = new SnippetBuilder())
            {
                for (int i = 0; i < prediction.Count; i++)
                {
                    PredictionToken predictionToken = prediction[i];
                    string tokenText = predictionToken.Text;
                    // Every unknown literal adds one to the count, whether or not it is quoted.
                    if (predictionToken.UnknownLiteral)
                    {
                        snippetsCount++;

                        // A leading space is kept as literal text, so it stays outside the
                        // placeholder.
                        if (tokenText.Length > 0 && tokenText[0] == ' ')
                        {
                            sb.Add(" ");
                            tokenText = tokenText.Substring(1);
                        }

                        // A quoted unknown literal keeps the quotes as fixed text with an empty
                        // placeholder between them; for example, "'abc'" becomes ', placeholder,
                        // '. The same quote character is used on both sides. Any other literal
                        // becomes a placeholder whose default text is the literal itself.
                        var quote = GetQuote(tokenText);
                        if (quote != null)
                        {
                            sb.Add(quote.Value.ToString());
                            sb.AddPlaceholder();
                            sb.Add(quote.Value.ToString());
                        }
                        else
                        {
                            sb.AddPlaceholder(tokenText);
                        }
                    }
                    else
                    {
                        sb.Add(tokenText);
                    }
                }

                return sb.Build();
            }
        }

        /// <summary>
        /// Returns the first character when it is a single or double quote, and null for empty text
        /// or any other character.
        /// </summary>
        static char? GetQuote(string text)
        {
            if (text.Length > 0)
            {
                char first = text[0];
                if (first == '\'' || first == '"')
                {
                    return first;
                }
            }

            return null;
        }
    }
}
