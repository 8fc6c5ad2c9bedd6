/*
 * Plain data classes exchanged over the JSON-RPC connection and serialized with System.Text.Json.
 * Properties with JsonPropertyName attributes keep fixed camelCase wire names. ModelInfo and
 * PredictParams carry no attributes, so their names follow the serializer's naming policy.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    /// <summary>
    /// Request body for the compose-completion call: the target document, a position in it and the
    /// selected completion text.
    /// </summary>
    class ComposeCompletionParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        [JsonPropertyName("position")]
        public Position position { get; set; }

        [JsonPropertyName("selectedCompletion")]
        public string selectedCompletion { get; set; }
    }

    class ComposeCompletionResponse
    {
        [JsonPropertyName("suggestions")]
        public IList<Suggestion> Suggestions { get; set; }

        /// <summary>
        /// Document span the suggestions apply to, in LSP line and character coordinates.
        /// </summary>
        [JsonPropertyName("range")]
        public Range Range { get; set; }
    }

    class Suggestion
    {
        [JsonPropertyName("text")]
        public string Text { get; set; }

        [JsonPropertyName("snippet")]
        public string Snippet { get; set; }

        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }

        [JsonPropertyName("sequenceConfidence")]
        public double SequenceConfidence { get; set; }

        [JsonPropertyName("snippetsCount")]
        public int SnippetsCount { get; set; }
    }

    class ModelInfo
    {
        public string Literals { get; set; }
        public int Normalizer { get; set; }
    }

    class PredictParams
    {
        public GenerationRequest Request { get; set; }
        public GenerationConfig Config { get; set; }
    }
}
