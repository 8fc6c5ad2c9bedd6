/*
 * JSON payload for a compose-completion answer: a list of suggestions and the range they apply to.
 * Each Suggestion carries its insertion text, a snippet form, its own confidence, a sequence-level
 * confidence and a snippet count.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    /// <summary>
    /// Response POCO for the compose completion request.
    /// </summary>
    internal class ComposeCompletionResponse
    {

        [JsonPropertyName("suggestions")]
        public IList<Suggestion> Suggestions { get; set; } = null!;

        /// <summary>
        /// Line/column range, the form that ToRange produces from a text span.
        /// </summary>
        [JsonPropertyName("range")]
        public Renvilia.LanguageServer.Protocol.Range Range { get; set; } = null!;

    }

    internal class Suggestion
    {
        [JsonPropertyName("text")]
        public string Text { get; set; } = null!;

        [JsonPropertyName("snippet")]
        public string Snippet { get; set; } = null!;

        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }

        [JsonPropertyName("sequenceConfidence")]
        public double SequenceConfidence { get; set; }

        [JsonPropertyName("snippetsCount")]
        public int SnippetsCount { get; set; }
    }
}
