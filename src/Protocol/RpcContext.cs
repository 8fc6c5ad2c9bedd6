/*
 * Supplies source-generated System.Text.Json metadata for the listed RPC payload types, plus
 * object for untyped values. It exposes two shared contexts, one built from the common read
 * options and one from the common write options.
 */
namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    using Renvilia.IntelliPhp.ModelInference;
    using Renvilia.LanguageServer.JsonRpc;
    using System.Text.Json.Serialization;

    [JsonSerializable(typeof(ComposeCompletionParams))]
    [JsonSerializable(typeof(ComposeCompletionResponse))]
    [JsonSerializable(typeof(PredictParams))]
    [JsonSerializable(typeof(Renvilia.IntelliPhp.ModelInference.GenerationResponse))]
    [JsonSerializable(typeof(ModelInfo))]
    [JsonSerializable(typeof(object))]
    internal partial class RpcContext : JsonSerializerContext
    {
        /// <summary>
        /// Created once and shared; a context keeps the options it was constructed with.
        /// </summary>
        public static readonly RpcContext Reader = new RpcContext(CommonRpcContext.CreateReadOptions());

        /// <summary>
        /// Kept separate from Reader so the write options never mix with the read options.
        /// </summary>
        public static readonly RpcContext Writer = new RpcContext(CommonRpcContext.CreateWriteOptions());
    }
}
