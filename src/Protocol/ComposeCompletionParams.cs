/*
 * Request body for a compose-completion call, read from JSON under the property names given by the
 * attributes.
 */
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    /// <summary>
    /// Parameters for the compose completion request.
    /// </summary>
    internal class ComposeCompletionParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; } = null!;

        /// <summary>
        /// Line and character in the editor; ToPosition turns a value like this into a text offset.
        /// </summary>
        [JsonPropertyName("position")]
        public Position position { get; set; } = null!;

        [JsonPropertyName("selectedCompletion")]
        public string? selectedCompletion { get; set; }
    }
}
