/*
 * Loads the docgen model from a models folder beside the application and picks one summary for a
 * piece of code. PredictSummary times a single Predict call, logs every candidate with its
 * confidences, and returns the text of the best qualifying candidate, or null if none qualifies.
 */
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.IntelliPhp.ModelInference.Utils;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Renvilia.IntelliPHP.LanguageServer.Inference
{
    internal class DocModelInference : PhpDocInference
    {
        /// <summary>
        /// Candidates whose token texts add up to fewer characters than this are dropped.
        /// </summary>
        public const int MinPredictedTokenLength = 2;

        private static string ModelName => "intelliphp_docgen";

        private static string ResolveModelPath()
        {
            return Path.Combine(AppContext.BaseDirectory, "models", ModelName);
        }

        public DocModelInference(ILogger logger)
            : base(ResolveModelPath(), logger)
        {
        }

        public string PredictSummary(string code, CancellationToken cancellation = default)
        {
            Logger.LogMessage("----------------------");
            Logger.LogMessage("Summarize requested");
            var startTime = DateTime.UtcNow;
            var predictedTokens = Predict(code, null, 0, 0, false, cancellation);
            var duration = DateTime.UtcNow - startTime;
            // Sums the text lengths of each candidate's tokens, so tokens "a" and "b" total 2 and
            // pass, while a lone "a" fails.
            var consideredTokens = predictedTokens.Where(prediction => prediction.Sum(t => t.Text.Length) >= MinPredictedTokenLength);

            Logger.LogMessage($"Sumarize (took {duration}):");
            foreach (var tokens in predictedTokens)
            {
                // Dropped candidates are still logged, marked with a leading "x ".
                var inclusion = consideredTokens.Contains(tokens) ? "  " : "x ";
                var confidence = Math.Round(tokens.Confidence, 2);
                var sequenceConfidence = Math.Round(tokens.SequenceConfidence, 2);
                Logger.LogMessage($"{inclusion} [{confidence}, {sequenceConfidence}] {tokens.GetText()}");
            }

            // The highest sequence confidence wins; if no candidate qualifies, FirstOrDefault
            // gives null and so does the result.
            return consideredTokens.OrderByDescending(p => p.SequenceConfidence).FirstOrDefault()?.GetText();
        }
    }
}
