/*
 * Builds the model input by appending the context's Suffix to the normalized Context. The suffix
 * is returned through the out parameter so Predict can prepend it to each suggestion.
 */
namespace Renvilia.IntelliPHP.LanguageServer.Inference;

/// <summary>
/// Helpers for <see cref="PredictContext"/>.
/// </summary>
internal static class PredictContextExtensions
{
	/// <summary>
	/// Gets the normalized context with the suffix appended.
	/// </summary>
	/// <param name="context">Prediction context.</param>
	/// <param name="suffix">The suffix that was appended, without a trailing <c>()</c>; empty if there is none.</param>
	/// <returns>The string to pass to prediction.</returns>
	public static string WithSuffix(this PredictContext context, out string suffix)
	{
		var result = context.Context;
		suffix = string.Empty;

		if (!string.IsNullOrEmpty(context.Suffix))
		{
			suffix = context.Suffix;

			// Every "()" is removed, not just the trailing one: "a()->b()" becomes "a->b".
			if (context.Suffix.EndsWith("()"))
			{
				suffix = suffix.Replace("()", string.Empty);
			}

			result += suffix;
		}

		return result;
	}
}
