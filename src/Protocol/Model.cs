/*
 * Plain holders for model data: ModelInfo carries literal information and an integer normalizer,
 * and PredictParams pairs a generation request with its generation config.
 */
using Renvilia.IntelliPhp.ModelInference;

namespace Renvilia.IntelliPHP.LanguageServer.Protocol
{
    /// <summary>
    /// Model information.
    /// </summary>
    internal class ModelInfo
    {
        /// <summary>Literal information, like get characters and other type filtering and detection.</summary>
        public string Literals { get; set; } = null!;

        /// <summary>Normalizer to be used to calculate SequenceConfidence from BatchConfidence.</summary>
        public int Normalizer { get; set; }
    }


    /// <summary>
    /// Parameters for predict method in Model.
    /// </summary>
    internal class PredictParams
    {
        /// <summary>
        /// Both are declared non-null but hold null until they are assigned.
        /// </summary>
        public GenerationRequest Request { get; set; } = null!;
        public GenerationConfig Config { get; set; } = null!;
    }
}
