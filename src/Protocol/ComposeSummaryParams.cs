/*
 * Carries the source code of a summary request, bound from the JSON property "code".
 */
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Server;
using Renvilia.IntelliPHP.LanguageServer.Inference;
using System.Text.Json.Serialization;

namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    internal class ComposeSummaryParams
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }
    }
}
