/*
 * Joins the typed word start to the normalized context and hands that word start back, without
 * "()", as the prefix for suggestions. For example, Suffix "foo()" gives suffix "foo" and input
 * Context + "foo".
 */
namespace Renvilia.IntelliPHP.LanguageServer.Inference
{
    static class PredictContextExtensions
    {
        public static string WithSuffix(this PredictContext predictContext, out string suffix)
        {
            string input = predictContext.Context;
            suffix = string.Empty;
            if (!string.IsNullOrEmpty(predictContext.Suffix))
            {
                suffix = predictContext.Suffix;
                // Replace removes every "()" in the word, not only the trailing one.
                if (predictContext.Suffix.EndsWith("()"))
                {
                    // intellisense sends us a func if previous keywork is 'function' or import/require/include
                    suffix = suffix.Replace("()", string.Empty);
                }

                input += suffix;
            }

            return input;
        }
    }
}
