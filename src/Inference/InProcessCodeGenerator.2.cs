using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.ModelInference;
using System.Threading.Tasks;

namespace Renvilia.IntelliPHP.LanguageServer.Inference
{
    /// <summary>
    /// Generates text for the model using a generator hosted in the current process.
    /// </summary>
    class InProcessCodeGenerator : ICodeGenerator
    {
        /// <summary>
        /// Created once per instance from the model path and used for every request and for the
        /// literal and normalizer info.
        /// </summary>
        readonly Generator _generator;

        /// <summary>
        /// Creates the generator for the given model.
        /// </summary>
        /// <param name="modelPath">Path to the model.</param>
        public InProcessCodeGenerator(string modelPath)
            => _generator = Generator.Create(modelPath, default);

        #region ICodeGenerator Members

        /// <summary>
        /// Both values are read straight from the hosted generator so callers see the model's own
        /// literal list path and normalizer.
        /// </summary>
        public string TopLiteralsPath => _generator.TopLiteralsPath;
        public int Normalizer => _generator.Normalizer;

        /// <summary>
        /// Runs a generation request and returns the predictions.
        /// </summary>
        /// <param name="input">The context to generate predictions for.</param>
        public GenerationResponse Execute(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken)
            => _generator.Execute(input, config, cancellationToken);

        /// <summary>
        /// Runs the synchronous generator on a thread-pool thread; cancellation is only observed
        /// through the token passed on, not by Task.Run before the work starts.
        /// </summary>
        public Task<GenerationResponse> ExecuteAsync(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken)
            => Task.Run(() => Execute(input, config, cancellationToken));

        #endregion
    }
}
