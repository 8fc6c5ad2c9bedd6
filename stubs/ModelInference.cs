/*
 * Stand-in for the code-generation model runtime (Renvilia.IntelliPhp.ModelInference and
 * Renvilia.IntelliPhp.CodeGeneration). The real model cannot be had here, so the Generator is a
 * next-token model of n-gram counts: it counts the normalized tokens of the PHP files in its model
 * folder and continues a normalized context token by token from those counts.
 *
 * A model folder holds model.json ({"order": N, "normalizer": K, "summaries": bool}), the
 * top-literals file top_literals.txt (the literals kept as they are; every other variable, name,
 * string or number becomes <var>, <id>, <str> or <num>) and *.php files. With "summaries", each
 * doc comment's first sentence is learnt after the declaration it documents, between <doc> and
 * </doc>.
 */
using System.Text;
using System.Text.Json;
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Renvilia.PHP.Syntax;

namespace Renvilia.IntelliPhp.ModelInference.Utils
{
    public interface ILogger
    {
        bool IsEnabled { get; }
        void LogMessage(string message);
    }
}

namespace Renvilia.IntelliPhp.ModelInference
{
    public class GenerationConfig
    {
        public int OutputSeqLength { get; set; } = 20;
        public int MaxContextLength { get; set; } = 512;
        public bool TerminateOnUnknownLiteral { get; set; }
    }

    public class GenerationRequest
    {
        /// <summary>Normalized context: words separated by spaces.</summary>
        public string Context { get; set; } = string.Empty;
        public string? PreferredFirstLiteral { get; set; }
        public int OpenBraces { get; set; }
        public int OpenParentheses { get; set; }
        public bool PreferSingleQuotedStrings { get; set; }
    }

    public class GenerationResponse
    {
        public List<GeneratedSequence> Sequences { get; set; } = new();
    }

    public class GeneratedSequence
    {
        public List<GeneratedToken> Tokens { get; set; } = new();
        /// <summary>Probability of the first token.</summary>
        public double Confidence { get; set; }
        /// <summary>Geometric mean of the token probabilities over the first Normalizer tokens.</summary>
        public double SequenceConfidence { get; set; }
    }

    public class GeneratedToken
    {
        public string Text { get; set; } = string.Empty;
        public bool UnknownLiteral { get; set; }
        public double Probability { get; set; }
    }

    public sealed class Generator : ICodeGenerator
    {
        const int Candidates = 5;
        static readonly HashSet<string> NoSpaceBefore = [")", "]", ";", ",", "->", "?->", "::", "++", "--", "(", "["];
        static readonly HashSet<string> NoSpaceAfter = ["(", "[", "->", "?->", "::", "!", "\\", "@", "$", "<s>", "<doc>"];
        static readonly HashSet<string> SpacedKeywords = ["if", "elseif", "foreach", "for", "while", "switch", "catch", "match", "fn", "function", "use", "return", "echo"];

        readonly int _order;
        readonly TokenNormalizer _normalizer;
        readonly Dictionary<string, Dictionary<string, int>> _counts = new();

        Generator(string topLiteralsPath, int normalizer, int order)
        {
            TopLiteralsPath = topLiteralsPath;
            Normalizer = normalizer;
            _order = order;
            _normalizer = TokenNormalizer.Load(topLiteralsPath);
        }

        public string TopLiteralsPath { get; }

        public int Normalizer { get; }

        /// <summary>Loads the model folder and counts its n-grams.</summary>
        public static Generator Create(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException($"Model folder '{path}' does not exist.");
            }
            using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(path, "model.json")));
            var root = config.RootElement;
            var generator = new Generator(Path.Combine(path, "top_literals.txt"), root.GetProperty("normalizer").GetInt32(), root.GetProperty("order").GetInt32());
            bool summaries = root.TryGetProperty("summaries", out var s) && s.GetBoolean();
            foreach (var file in Directory.GetFiles(path, "*.php").Order())
            {
                var code = File.ReadAllText(file);
                foreach (var sequence in summaries ? generator._normalizer.SummarySequences(code) : [generator._normalizer.Normalize(code)])
                {
                    generator.Count(sequence);
                }
            }
            return generator;
        }

        void Count(List<string> words)
        {
            var padded = Enumerable.Repeat("<s>", _order - 1).Concat(words).ToList();
            for (int i = _order - 1; i < padded.Count; i++)
            {
                for (int k = 0; k < _order; k++)
                {
                    var key = string.Join(' ', padded.GetRange(i - k, k));
                    if (!_counts.TryGetValue(key, out var next)) _counts[key] = next = new();
                    next[padded[i]] = next.GetValueOrDefault(padded[i]) + 1;
                }
            }
        }

        /// <summary>The counts after the longest suffix of the history that the model has seen.</summary>
        Dictionary<string, int> Next(List<string> history)
        {
            for (int k = Math.Min(_order - 1, history.Count); k > 0; k--)
            {
                if (_counts.TryGetValue(string.Join(' ', history.GetRange(history.Count - k, k)), out var next)) return next;
            }
            return _counts.GetValueOrDefault(string.Empty) ?? new();
        }

        /// <summary>
        /// Takes the most likely first tokens and continues each with the most likely next token,
        /// up to OutputSeqLength tokens or the end of a statement (";", "{", "}") or summary. A ")"
        /// that closes more than the open parentheses is never chosen.
        /// </summary>
        public GenerationResponse Execute(GenerationRequest request, GenerationConfig config, CancellationToken cancellationToken)
        {
            var words = request.Context.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Classify).TakeLast(config.MaxContextLength);
            var history = Enumerable.Repeat("<s>", _order - 1).Concat(words).ToList();
            var response = new GenerationResponse();
            var first = Ranked(Next(history), request.OpenParentheses)
                .Where(w => request.PreferredFirstLiteral == null || w.Word == request.PreferredFirstLiteral)
                .Take(Candidates);
            foreach (var (word, probability) in first)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sequence = new GeneratedSequence { Confidence = probability };
                var h = new List<string>(history);
                int parens = request.OpenParentheses;
                double logSum = 0;
                var (w, p) = (word, probability);
                while (true)
                {
                    bool unknown = w.StartsWith('<') && w.EndsWith('>') && w.Length > 2;
                    if (w == "</doc>" || unknown && config.TerminateOnUnknownLiteral) break;
                    sequence.Tokens.Add(new GeneratedToken { Text = Render(h[^1], w, request.PreferSingleQuotedStrings), UnknownLiteral = unknown, Probability = p });
                    if (sequence.Tokens.Count <= Math.Max(1, Normalizer)) logSum += Math.Log(p);
                    parens += w == "(" ? 1 : w == ")" ? -1 : 0;
                    h.Add(w);
                    if (w is ";" or "{" or "}" || sequence.Tokens.Count >= config.OutputSeqLength) break;
                    cancellationToken.ThrowIfCancellationRequested();
                    var next = Ranked(Next(h), parens).FirstOrDefault();
                    if (next.Word == null) break;
                    (w, p) = next;
                }
                if (sequence.Tokens.Count > 0)
                {
                    sequence.SequenceConfidence = Math.Exp(logSum / Math.Min(sequence.Tokens.Count, Math.Max(1, Normalizer)));
                    response.Sequences.Add(sequence);
                }
            }
            return response;
        }

        public Task<GenerationResponse> ExecuteAsync(GenerationRequest request, GenerationConfig config, CancellationToken cancellationToken)
            => Task.Run(() => Execute(request, config, cancellationToken));

        static IEnumerable<(string Word, double Probability)> Ranked(Dictionary<string, int> next, int openParentheses)
        {
            double total = next.Values.Sum();
            return next.Where(n => n.Key != "<s>" && (n.Key != ")" || openParentheses > 0))
                .OrderByDescending(n => n.Value).ThenBy(n => n.Key, StringComparer.Ordinal)
                .Select(n => (n.Key, n.Value / total));
        }

        /// <summary>A context word the model has not seen stands for its class.</summary>
        string Classify(string word) =>
            _counts.ContainsKey(word) || _normalizer.IsLiteral(word) ? word :
            word[0] == '$' ? "<var>" : word[0] is '\'' or '"' ? "<str>" : char.IsAsciiDigit(word[0]) ? "<num>" :
            char.IsLetter(word[0]) || word[0] == '_' ? "<id>" : word;

        static string Render(string previous, string word, bool preferSingleQuotes)
        {
            bool wordLike(string w) => w.Length > 0 && (char.IsLetterOrDigit(w[0]) || w[0] is '_' or '$' or '\'' or '"' || w.Length > 2 && w[0] == '<' && w[^1] == '>');
            bool space = !NoSpaceAfter.Contains(previous) && !NoSpaceBefore.Contains(word);
            if (word is "(" or "[" && !NoSpaceAfter.Contains(previous))
            {
                space = SpacedKeywords.Contains(previous) || !(wordLike(previous) || previous is ")" or "]");
            }
            var text = word switch
            {
                "<var>" => "$var",
                "<id>" => "name",
                "<num>" => "0",
                "<str>" => preferSingleQuotes ? "''" : "\"\"",
                _ => word,
            };
            return space ? " " + text : text;
        }
    }

    /// <summary>A model that writes the summary of a piece of code (its first declaration).</summary>
    public class PhpDocInference : CodeGeneration.ModelInference
    {
        public PhpDocInference(string modelPath, ILogger logger)
            : base(Generator.Create(modelPath), logger)
        {
        }

        public new IList<IPredictionTokens> Predict(string code, string? preferredFirstLiteral, int openBraces, int openParentheses, bool preferSingleQuotedStrings, CancellationToken cancellationToken)
        {
            var context = string.Join(' ', ((TokenNormalizer)GetNormalizer()).Declaration(code)) + " <doc>";
            return base.Predict(context, preferredFirstLiteral, openBraces, openParentheses, preferSingleQuotedStrings, cancellationToken);
        }
    }
}

namespace Renvilia.IntelliPhp.CodeGeneration
{
    using Renvilia.IntelliPhp.ModelInference;

    public interface ICodeGenerator
    {
        string TopLiteralsPath { get; }
        int Normalizer { get; }
        GenerationResponse Execute(GenerationRequest request, GenerationConfig config, CancellationToken cancellationToken);
        Task<GenerationResponse> ExecuteAsync(GenerationRequest request, GenerationConfig config, CancellationToken cancellationToken);
    }

    public sealed class PredictionToken
    {
        public PredictionToken(string text, bool unknownLiteral)
        {
            Text = text;
            UnknownLiteral = unknownLiteral;
        }

        public string Text { get; }
        public bool UnknownLiteral { get; }
    }

    public interface IPredictionTokens : IReadOnlyList<PredictionToken>
    {
        double Confidence { get; }
        double SequenceConfidence { get; }
        string GetText();
    }

    sealed class PredictionTokens : List<PredictionToken>, IPredictionTokens
    {
        public double Confidence { get; init; }
        public double SequenceConfidence { get; init; }
        public string GetText() => string.Concat(this.Select(t => t.Text));
    }

    public interface ITokenNormalizer
    {
        /// <summary>Appends the token's normalized word and a space, or nothing for whitespace, comments and HTML.</summary>
        void NormalizeToken(StringBuilder sb, Tokens token, ReadOnlySpan<char> text);
    }

    public sealed class TokenNormalizer : ITokenNormalizer
    {
        readonly HashSet<string> _literals;

        public TokenNormalizer(IEnumerable<string> literals) => _literals = new HashSet<string>(literals.Where(l => l.Length > 0));

        public static TokenNormalizer Load(string topLiteralsPath) => new TokenNormalizer(File.ReadAllLines(topLiteralsPath).Select(l => l.Trim()));

        public bool IsLiteral(string word) => _literals.Contains(word);

        public void NormalizeToken(StringBuilder sb, Tokens token, ReadOnlySpan<char> text)
        {
            var word = Normalize(token, text);
            if (word != null) sb.Append(word).Append(' ');
        }

        string? Normalize(Tokens token, ReadOnlySpan<char> text)
        {
            string Literal(ReadOnlySpan<char> t, string cls) => _literals.Contains(t.ToString()) ? t.ToString() : cls;
            return Lexer.GetCategory(token) switch
            {
                TokenCategory.WhiteSpace or TokenCategory.Comment or TokenCategory.Html => null,
                _ when token is Tokens.T_OPEN_TAG or Tokens.T_OPEN_TAG_WITH_ECHO or Tokens.T_CLOSE_TAG => null,
                TokenCategory.Variable => Literal(text, "<var>"),
                TokenCategory.Identifier => Literal(text, "<id>"),
                TokenCategory.Number => Literal(text, "<num>"),
                TokenCategory.StringLiteral => Literal(text, "<str>"),
                TokenCategory.Keyword => text.ToString().ToLowerInvariant(),
                _ => text.ToString(),
            };
        }

        IEnumerable<(Tokens Token, string Text)> Lex(string code)
        {
            using var lexer = new Lexer(code.AsMemory(), Encoding.UTF8, null, LanguageFeatures.All, null);
            var tokens = new List<(Tokens, string)>();
            for (var token = lexer.GetNextToken(); token != Tokens.EOF; token = lexer.GetNextToken())
            {
                tokens.Add((token, lexer.TokenTextSpan.ToString()));
            }
            return tokens;
        }

        public List<string> Normalize(string code) =>
            Lex(code).Select(t => Normalize(t.Token, t.Text)).OfType<string>().ToList();

        /// <summary>The normalized words of the first declaration, up to its "{" or ";"; code without an open tag is read as PHP.</summary>
        public List<string> Declaration(string code) =>
            Lex(code.TrimStart().StartsWith("<?") ? code : "<?php " + code).TakeWhile(t => t.Token is not (Tokens.T_LBRACE or Tokens.T_SEMI_COLON))
                .Select(t => Normalize(t.Token, t.Text)).OfType<string>().ToList();

        /// <summary>For each doc comment: the declaration after it, "&lt;doc&gt;", the words of its first sentence, "&lt;/doc&gt;".</summary>
        public IEnumerable<List<string>> SummarySequences(string code)
        {
            var tokens = Lex(code).ToList();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Token != Tokens.T_DOC_COMMENT) continue;
                var summary = tokens[i].Text.Trim('/', '*').Split('.', '@')[0]
                    .Split([' ', '\t', '\r', '\n', '*', ','], StringSplitOptions.RemoveEmptyEntries);
                var declaration = Declaration(string.Concat(tokens.Skip(i + 1).Select(t => t.Text)));
                yield return [.. declaration, "<doc>", .. summary, "</doc>"];
            }
        }
    }

    /// <summary>Base of the model predictors: builds the request and turns the response into predictions.</summary>
    public abstract class ModelInference
    {
        ITokenNormalizer? _normalizer;

        protected ModelInference(ICodeGenerator codeGenerator, ILogger logger)
        {
            CodeGenerator = codeGenerator;
            Logger = logger;
        }

        protected ICodeGenerator CodeGenerator { get; }

        protected ILogger Logger { get; }

        public static GenerationConfig DefaultConfig => new GenerationConfig();

        protected virtual GenerationConfig Config => DefaultConfig;

        protected ITokenNormalizer GetNormalizer() => _normalizer ??= TokenNormalizer.Load(CodeGenerator.TopLiteralsPath);

        public IList<IPredictionTokens> Predict(string context, string? preferredFirstLiteral, int openBraces, int openParentheses, bool preferSingleQuotedStrings, CancellationToken cancellationToken)
        {
            var request = new GenerationRequest
            {
                Context = context,
                PreferredFirstLiteral = preferredFirstLiteral,
                OpenBraces = openBraces,
                OpenParentheses = openParentheses,
                PreferSingleQuotedStrings = preferSingleQuotedStrings,
            };
            var response = CodeGenerator.Execute(request, Config, cancellationToken);
            return response.Sequences.Select(s =>
            {
                var tokens = new PredictionTokens { Confidence = s.Confidence, SequenceConfidence = s.SequenceConfidence };
                tokens.AddRange(s.Tokens.Select(t => new PredictionToken(t.Text, t.UnknownLiteral)));
                return (IPredictionTokens)tokens;
            }).ToList();
        }
    }
}
