/*
 * Registers the completion, prediction, generation and model-info message types, plus object, for
 * generated JSON handling, and exposes two shared context instances, one built from read options
 * and one from write options.
 */
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Renvilia.LanguageServer.JsonRpc;

namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    [JsonSerializable(typeof(ComposeCompletionParams))]
    [JsonSerializable(typeof(ComposeCompletionResponse))]
    [JsonSerializable(typeof(PredictParams))]
    [JsonSerializable(typeof(global::Renvilia.IntelliPhp.ModelInference.GenerationResponse))]
    [JsonSerializable(typeof(ModelInfo))]
    [JsonSerializable(typeof(object))]
    internal partial class RpcContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Each context instance carries the options it was built with, so reading and writing need
        /// separate instances.
        /// </summary>
        public static readonly RpcContext Reader = new RpcContext(CommonRpcContext.CreateReadOptions());

        /// <summary>
        /// Use this instance when serializing outgoing messages.
        /// </summary>
        public static readonly RpcContext Writer = new RpcContext(CommonRpcContext.CreateWriteOptions());
    }
}
