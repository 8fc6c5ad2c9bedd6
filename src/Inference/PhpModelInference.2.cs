/*
 * Wraps the shared model-inference base around a generator running in this process, with fixed
 * generation settings, and turns its raw predictions into editor suggestions. Predict sends the
 * normalized context plus the typed word start to the base predictor. It then drops low-confidence
 * and word-continuing predictions, logs every candidate, sorts the rest and applies the namespace
 * rule. Each survivor becomes a snippet that must pass the prediction validator before it is
 * returned. A second Predict overload and GetModelInfo go straight to the code generator.
 */
using Renvilia.IntelliPHP.LanguageServer.Protocol;
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Renvilia.PHP.Text;
using Renvilia.Text;
using Renvilia.Text.Snippets;
using System.Threading;

namespace Renvilia.IntelliPHP.LanguageServer.Inference
{
    class PhpModelInference : Renvilia.IntelliPhp.CodeGeneration.ModelInference
    {
        /// <summary>
        /// A prediction is kept only if its Confidence is at least this value, so 0.25 passes and
        /// 0.24 is dropped.
        /// </summary>
        public static readonly double ConfidenceThreshold = 0.25;

        readonly int _owningThreadId;
        readonly bool _terminateOnUnknownLiteral;

        protected override GenerationConfig Config
        {
            get
            {
                // Each read starts from a fresh copy of DefaultConfig, so these overrides apply to
                // every generation without changing the default.
                GenerationConfig config = DefaultConfig;
                config.OutputSeqLength = 15;
                config.MaxContextLength = 256;
                config.TerminateOnUnknownLiteral = _terminateOnUnknownLiteral;
                return config;
            }
        }

        /// <summary>
        /// Used only when the caller passes a null model path; the model is then expected in a
        /// models folder under the application's base directory.
        /// </summary>
        static string ResolveModelPath() =>
            Path.Combine(AppContext.BaseDirectory, "models", "intelliphp_v3");

        public ITokenNormalizer GetNormalizer() => base.GetNormalizer();

        public PhpModelInference(string modelPath, bool preferNoUnknownLiterals, ILogger logger) :
            base(new InProcessCodeGenerator(modelPath ?? ResolveModelPath()), logger)
        {
            // Expect the backend prediction engines and all string 
            // processing functons to be called on the same thread
            _owningThreadId = Thread.CurrentThread.ManagedThreadId;

            // The flag is inverted: preferNoUnknownLiterals = true gives TerminateOnUnknownLiteral
            // = false, and false gives true.
            _terminateOnUnknownLiteral = !preferNoUnknownLiterals;
        }

        /// <summary>
        /// Predicts the next one or more literals following the given text.
        /// </summary>
        public IList<Suggestion> Predict(PredictContext predictContext, CancellationToken cancellationToken = default)
        {
            var preds = new List<Suggestion>();

            string suffix;
            try
            {
                Logger.LogMessage("----------------------");
                Logger.LogMessage("Prediction requested");

                // input is Context with the typed word start appended; suffix receives that word
                // start with any "()" removed, or an empty string, and is used below to prefix
                // each suggestion.
                string input = predictContext.WithSuffix(out suffix);
                var predStartTime = DateTime.UtcNow;
                // The brace count, parenthesis count and quote preference come from the line and
                // text before the caret, as computed in PredictContext.CreateContext.
                IList<IPredictionTokens> predictions = base.Predict(input, preferredFirstLiteral: null, predictContext.OpenBracesOnCurrentLine, predictContext.OpenedParenthesesOnCurrentLine, predictContext.PreferSingleQuotedStrings, cancellationToken);

                TimeSpan predTime = DateTime.UtcNow - predStartTime;
                var filterStartTime = DateTime.UtcNow;
                // The query is lazy, so it runs again for every Contains call in the logging loop
                // and again when ordered is built. When a word start was typed, predictions whose
                // first token begins with a letter, digit or underscore are removed.
                var filtered = predictions
                    .Where(x => x.Confidence >= ConfidenceThreshold)
                    .Where(x => string.IsNullOrEmpty(suffix) || !IsPhpIdentifierCharacter(x[0].Text[0]));
                Logger.LogMessage($"Predictions (took {predTime}):");
                foreach (IPredictionTokens prediction in predictions)
                {
                    // Every raw prediction is logged; an "x " prefix marks the ones the filter
                    // above rejected.
                    string bullet = filtered.Contains(prediction) ? "  " : "x ";
                    var confidenceStr = Math.Round(prediction.Confidence, 2);
                    var sequenceConfidenceStr = Math.Round(prediction.SequenceConfidence, 2);
                    Logger.LogMessage($"{bullet} [{confidenceStr}, {sequenceConfidenceStr}] {prediction.GetText()}");
                }

                // Sorted by Confidence, and ties are broken by SequenceConfidence; ToList stops
                // the lazy filter from running again.
                List<IPredictionTokens> ordered = filtered.OrderByDescending(pg => pg.Confidence).ThenByDescending(ph => ph.SequenceConfidence).ToList();
                // Either clears the whole list when the context ends with the namespace keyword,
                // or removes predictions that start with that keyword.
                ordered = FilterNamespace(predictContext.Context, ordered).ToList();

                foreach (IPredictionTokens prediction in ordered)
                {
                    // snippetsCount is the number of unknown-literal tokens that became
                    // placeholders in this snippet.
                    SnippetDefinition snippetDefinition = prediction.AsSnippet(out int snippetsCount);
                    string predictionText = snippetDefinition.GetPlainText(included: false);

                    // A rejected prediction is skipped, and only the reason is logged.
                    var validator = new Renvilia.IntelliPhp.Context.PredictionValidator.SimplePredictionValidator(predictContext, predictionText, false);
                    if (!validator.Validate(out string rejectionReason))
                    {
                        Logger.LogMessage(rejectionReason);
                        continue;
                    }

                    // Both forms begin with the typed word start. In the snippet form each "$"
                    // becomes "\$" because "$" starts a TextMate tab stop or variable; for
                    // example, "$us" becomes "\$us".
                    var suggestion = new Suggestion
                    {
                        Text = suffix + predictionText,
                        Snippet = suffix.Replace("$", "\\$") + snippetDefinition.GetTextMateSnippet(),
                        Confidence = prediction.Confidence,
                        SequenceConfidence = prediction.SequenceConfidence,
                        SnippetsCount = snippetsCount
                    };

                    preds.Add(suggestion);
                }

                Logger.LogMessage($"Filtering took {DateTime.UtcNow - filterStartTime}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not rethrown; the method returns whatever suggestions were
                // collected before it, usually none.
                Logger.LogMessage("Prediction cancelled.");
            }
            catch (Exception ex)
            {
                // Any other failure is logged and then rethrown to the caller.
                Logger.LogMessage("Prediction failed due to " + ex.Message + ".");
                throw;
            }

            return preds;
        }

        /// <summary>
        /// Runs a raw request on the code generator directly, without the filtering, validation or
        /// snippet steps used above.
        /// </summary>
        public GenerationResponse Predict(GenerationRequest input, GenerationConfig config, CancellationToken ct = default)
            => CodeGenerator.Execute(input, config, ct);

        public ModelInfo GetModelInfo() =>
            new ModelInfo
            {
                Literals = CodeGenerator.TopLiteralsPath,
                Normalizer = CodeGenerator.Normalizer
            };

        /// <summary>
        /// char.IsLetterOrDigit follows Unicode categories, so non-ASCII letters count as
        /// identifier characters, while "$" does not.
        /// </summary>
        static bool IsPhpIdentifierCharacter(char c) => char.IsLetterOrDigit(c) || c == '_';

        static IEnumerable<IPredictionTokens> FilterNamespace(string context, IEnumerable<IPredictionTokens> predictions)
        {
            // TrimEnd lets trailing whitespace after the keyword still match, so "namespace  "
            // with a case-insensitive match returns no predictions at all.
            if (context.TrimEnd().EndsWith("namespace", StringComparison.OrdinalIgnoreCase))
            {
                return Enumerable.Empty<IPredictionTokens>();
            }

            return predictions.Where(pg => pg.First().Text != "namespace");
        }
    }
}
