/*
 * Wraps a model generator, loaded once from a binary path, behind the code-generator interface the
 * predictor uses. Both properties and the synchronous Execute pass straight through to that
 * generator, and ExecuteAsync runs the same synchronous Execute on a thread-pool thread.
 */
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.ModelInference;

namespace Renvilia.IntelliPHP.LanguageServer.Inference;

/// <summary>
/// Adapter that wraps the ModelInference.Generator
/// into the ICodeGenerator interface used by IntelliPHP predictor.
/// </summary>
internal class InProcessCodeGenerator : ICodeGenerator
{
    private readonly Generator _generator;

    public InProcessCodeGenerator(string binaryPath)
    {
        _generator = Generator.Create(binaryPath);
    }

    public string TopLiteralsPath => _generator.TopLiteralsPath;

    public int Normalizer => _generator.Normalizer;

    public GenerationResponse Execute(GenerationRequest request, GenerationConfig config, CancellationToken cancellationToken)
    {
        return _generator.Execute(request, config, cancellationToken);
    }

    public Task<GenerationResponse> ExecuteAsync(GenerationRequest input, GenerationConfig config, CancellationToken cancellationToken)
    {
        // The token reaches only Execute, not Task.Run, so cancellation is observed only inside
        // the generator's own work.
        return Task.Run(() => Execute(input, config, cancellationToken));
    }
}
