/*
 * Declares the RPC data classes for completion composition and prediction requests. Properties
 * with JsonPropertyName map to fixed camelCase wire names. ModelInfo and PredictParams have no
 * such attributes, so their wire names follow the serializer options' naming policy, if any.
 */
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.LanguageServer.Protocol;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    public class ModelInfo
    {
        public string Literals { get; set; }

        public int Normalizer { get; set; }
    }

    public class ComposeCompletionParams
    {
        // The text document to get predictions for
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        // The requested position within the document
        [JsonPropertyName("position")]
        public Position position { get; set; }

        [JsonPropertyName("selectedCompletion")]
        public string selectedCompletion { get; set; }
    }

    public class ComposeCompletionResponse
    {
        /// <summary>
        /// Has no initializer, so it stays null when the JSON omits it.
        /// </summary>
        [JsonPropertyName("suggestions")]
        public IList<Suggestion> Suggestions { get; set; }

        /// <summary>
        /// Range resolves to the protocol type only because System is not imported; adding it would
        /// clash with System.Range.
        /// </summary>
        [JsonPropertyName("range")]
        public Range Range { get; set; }
    }

    public class Suggestion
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

    public class PredictParams
    {
        public GenerationRequest Request { get; set; }

        public GenerationConfig Config { get; set; }
    }
}
