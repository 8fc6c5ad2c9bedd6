/*
 * Turns the text before the caret into ranked completion suggestions. A PredictContext supplies
 * the normalized context, per-line brace and parenthesis counts and a quote preference. Predict
 * appends the suffix, runs the model, then filters in stages: a confidence threshold, a check on
 * the first character, ordering, a namespace filter and a per-item validator. Each prediction that
 * survives is turned into a snippet with the suffix prepended. The second Predict overload and
 * GetModelInfo go straight to the code generator.
 */
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPhp.Context.PredictionValidator;
using Renvilia.IntelliPHP.LanguageServer.Protocol;
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Renvilia.Text.Snippets;

namespace Renvilia.IntelliPHP.LanguageServer.Inference;

/// <summary>
/// Provides access to IntelliPHP and IntelliPHP-powered code completion in LS server.
/// </summary>
internal class PhpModelInference : ModelInference
{
	/// <summary>
	/// Confidence threshold below which predictions are considered unreliable and filtered out.
	/// </summary>
	public static readonly double ConfidenceThreshold = 0.25;

	private readonly int _owningThreadId;
	private readonly bool _terminateOnUnknownLiteral;

	/// <summary>
	/// Generation config for a resulting autocomplete string from the model inference.
	/// </summary>
	protected override GenerationConfig Config
	{
		get
		{
			// Starts from the base defaults, then sets an output sequence length of 15 and a
			// maximum context length of 256, and copies in the unknown-literal setting stored by
			// the constructor.
			var config = ModelInference.DefaultConfig;

			config.OutputSeqLength = 15;
			config.MaxContextLength = 256;
			config.TerminateOnUnknownLiteral = _terminateOnUnknownLiteral;

			return config;
		}
	}

	/// <summary>
	/// Resolves the model path relative to the application's base directory.
	/// </summary>
	private static string ResolveModelPath()
	{
		// Gives <base directory>/models/intelliphp_v3, which is used as the model name prefix when
		// the caller passes null.
		return Path.Combine(AppContext.BaseDirectory, "models", "intelliphp_v3");
	}

	/// <summary>
	/// Gets the normalizer for this model.
	/// </summary>
	public new ITokenNormalizer GetNormalizer()
	{
		return base.GetNormalizer();
	}

	/// <summary>
	/// Creates new instance of <see cref="PhpModelInference"/>, initializes it with model paths, and wires callbacks to the LS server.
	/// </summary>
	/// <param name="modelPath">Path to model file (model name prefix), or null for auto-resolution.</param>
	/// <param name="terminateOnUnknownLiteral">True to stop prediction process as soon as we get unknown literal, false to include it (for example, <c>"</c> in PHP).</param>
	/// <param name="logger">Logger used to log text to in the LS server output. For example, callback to the unmanaged server methods.</param>
	public PhpModelInference(string? modelPath, bool terminateOnUnknownLiteral, ILogger logger)
		: base(new InProcessCodeGenerator(modelPath ?? ResolveModelPath()), logger)
	{
		// Records the managed id of the thread that created the instance.
		_owningThreadId = Environment.CurrentManagedThreadId;
		_terminateOnUnknownLiteral = terminateOnUnknownLiteral;
	}

	/// <summary>
	/// Performs code completion prediction.
	/// </summary>
	/// <param name="context">Context for the prediction.</param>
	/// <param name="cancellationToken">Cancellation token which can be used to abort prediction process.</param>
	/// <returns>List of suggestions in the LS format.</returns>
	public IList<Suggestion> Predict(PredictContext context, CancellationToken cancellationToken = default)
	{
		// This list is what gets returned, so a cancelled run hands back whatever suggestions were
		// added before the cancellation.
		var suggestions = new List<Suggestion>();

		try
		{
			Logger.LogMessage("----------------------");
			Logger.LogMessage("Prediction requested");

			// The model sees the normalized context plus the suffix, and the suffix is kept so it
			// can be prepended to every suggestion text.
			var fullContext = context.WithSuffix(out var suffix);

			var startTime = DateTime.UtcNow;

			// Hands the model the open brace and parenthesis counts for the caret's line, and the
			// quote preference, all gathered by PredictContext.CreateContext.
			var predictions = Predict(fullContext, null, context.OpenBracesOnCurrentLine, context.OpenedParenthesesOnCurrentLine,
				context.PreferSingleQuotedStrings, cancellationToken);

			var predictionTime = DateTime.UtcNow - startTime;
			startTime = DateTime.UtcNow;

			// The threshold is inclusive: a confidence of 0.25 stays and 0.24 is dropped. When a
			// suffix exists, a prediction starting with a letter, digit or underscore is dropped,
			// because prepending the suffix would merge both into one identifier: suffix "get"
			// plus "Name" gives "getName".
			var validPredictions = predictions
				.Where(prediction => prediction.Confidence >= ConfidenceThreshold)
				.Where(pred => string.IsNullOrEmpty(suffix) || !IsPhpIdentifierCharacter(pred[0].Text[0])); // If suffix is set, ensure prediction doesn't start with an identifier character.

			Logger.LogMessage($"Predictions (took {predictionTime}):");

			// Logs every raw prediction, including rejected ones, and marks those that failed the
			// filters above with "x".
			foreach (var prediction in predictions)
			{
				var flag = validPredictions.Contains(prediction) ? "  " : "x ";
				var confidence = Math.Round(prediction.Confidence, 2);
				var sequenceConfidence = Math.Round(prediction.SequenceConfidence, 2);

				Logger.LogMessage($"{flag} [{confidence}, {sequenceConfidence}] {prediction.GetText()}");
			}

			// Confidence sorts first and sequence confidence breaks ties: (0.8, 0.5) comes before
			// (0.8, 0.4), which comes before (0.6, 0.9).
			var list = validPredictions
				.OrderByDescending(p => p.Confidence)
				.ThenByDescending(p => p.SequenceConfidence)
				.ToList();

			// Filter out "namespace" predictions, and everything right after the "namespace" keyword.
			list = [.. FilterNamespace(context.Context, list)];

			foreach (var item in list)
			{
				// snippetsCount receives the number of placeholders created from unknown literals.
				var snippet = item.AsSnippet(out var snippetsCount);
				var text = snippet.GetPlainText(false);

				// Checks the snippet's plain text against the context; a rejection is logged with
				// its reason and the item is skipped.
				var simpleValidator = new SimplePredictionValidator(context, text, false);

				if (simpleValidator.Validate(out var reason))
				{
					// In a TextMate snippet "$" starts a tabstop or variable, so "$" in the suffix
					// is escaped in Snippet, while Text keeps it raw.
					var suggestion = new Suggestion
					{
						Text = suffix + text,
						Snippet = suffix.Replace("$", "\\$") + snippet.GetTextMateSnippet(),
						Confidence = item.Confidence,
						SequenceConfidence = item.SequenceConfidence,
						SnippetsCount = snippetsCount
					};

					suggestions.Add(suggestion);
				}
				else
				{
					Logger.LogMessage(reason);
				}
			}

			Logger.LogMessage($"Filtering took {DateTime.UtcNow - startTime}");
		}
		catch (OperationCanceledException)
		{
			// Cancellation is swallowed and the partial list is returned.
			Logger.LogMessage("Prediction cancelled.");
		}
		catch (Exception ex)
		{
			// Any other failure is logged and then rethrown to the caller.
			Logger.LogMessage($"Prediction failed due to {ex.Message}.");
			throw;
		}

		return suggestions;
	}

	/// <summary>
	/// Performs inference directly through the code generator.
	/// </summary>
	public new Renvilia.IntelliPhp.ModelInference.GenerationResponse Predict(
		GenerationRequest context,
		GenerationConfig config,
		CancellationToken cancellationToken = default)
	{
		// Skips the filtering above and returns the generator's raw response for the given config.
		return CodeGenerator.Execute(context, config, cancellationToken);
	}

	/// <summary>
	/// Gets model info struct for use in LS protocol.
	/// </summary>
	/// <returns>Instance of model info struct.</returns>
	public ModelInfo GetModelInfo()
	{
		// Both values come straight from the underlying generator.
		return new ModelInfo
		{
			Literals = CodeGenerator.TopLiteralsPath,
			Normalizer = CodeGenerator.Normalizer
		};
	}

	/// <summary>
	/// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
	/// </summary>
	private static bool IsPhpIdentifierCharacter(char c)
	{
		return char.IsLetterOrDigit(c) || c == '_';
	}

	/// <summary>
	/// If the normalized context ends in "namespace" (ignoring trailing whitespace and case), every
	/// prediction is discarded. Otherwise, only predictions whose first token is exactly
	/// "namespace" are removed.
	/// </summary>
	private static IEnumerable<IPredictionTokens> FilterNamespace(string context, IEnumerable<IPredictionTokens> list)
	{
		if (context.TrimEnd().EndsWith("namespace", StringComparison.OrdinalIgnoreCase))
		{
			return [];
		}

		return list.Where(x => x.First().Text != "namespace");
	}
}
