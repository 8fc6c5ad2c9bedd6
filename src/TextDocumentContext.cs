/*
 * Holds per-document state for completion requests: the document, a token buffer built over its
 * snapshot, and a cache of completion responses keyed by text offset and chosen suggestion.
 * ToPosition and ToRange translate between editor line/column positions and offsets in the current
 * snapshot. Changed is called on an edit; it invalidates tokens from the edit point and drops
 * every cached response, since those responses describe the old text.
 */
using System;
using Renvilia.IntelliPHP.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.Text.Snapshot;

namespace Renvilia.IntelliPHP.LanguageServer
{
    /// <summary>
    /// Represents internal document related context,
    /// e.g. tokens and translates Position to text offset.
    /// </summary>
    internal class TextDocumentContext : IDisposable
    {
        public TextDocument TextDocument { get; }

        public TokensBuffer Tokens { get; }

        public ITextSnap CurrentSnapshot => TextDocument.SourceSnapshot;

        /// <summary>
        /// Concurrency level 1 and initial capacity 1; the dictionary still accepts concurrent
        /// reads and writes, and Changed empties it in one step.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<PredictKey, ComposeCompletionResponse> _cache = new(1, 1);

        public bool TryGetFromCache(int position, string? selectedCompletion, out ComposeCompletionResponse? response)
            => _cache.TryGetValue(new PredictKey(position, selectedCompletion), out response);

        public void StoreCache(int position, string? selectedCompletion, ComposeCompletionResponse response) =>
            _cache[new PredictKey(position, selectedCompletion)] = response;

        /// <summary>
        /// Cache key that pairs an offset with the chosen suggestion; a null suggestion is stored
        /// as an empty string, so null and empty requests share one entry and hashing never sees
        /// null.
        /// </summary>
        private struct PredictKey : IEquatable<PredictKey>
        {
            public int position;
            public string selectedCompletion;

            public PredictKey(int position, string? selectedCompletion)
            {
                this.position = position;
                this.selectedCompletion = selectedCompletion ?? string.Empty;
            }

            public bool Equals(PredictKey other)
                => other.position == position && other.selectedCompletion == selectedCompletion;

            public override int GetHashCode() => position.GetHashCode() ^ selectedCompletion.GetHashCode();

            public override bool Equals(object? obj) => obj is PredictKey other && Equals(other);
        }

        /// <summary>
        /// Converts Position (line, character) to text offset.
        /// </summary>
        public int ToPosition(Position pos)
        {
            // Clamps out-of-range input instead of throwing: a negative line gives 0, a line past
            // the snapshot gives the end of text, a negative character gives the line start, and a
            // character beyond the line gives the line end. For example, if a line starts at 10
            // with length 5, character 3 gives 13 and character 7 gives 15.
            if (pos.Line < 0 || (pos.Line == 0 && pos.Character == 0))
            {
                return 0;
            }

            if (pos.Line >= CurrentSnapshot.Count)
            {
                return CurrentSnapshot.TextLength;
            }

            var span = CurrentSnapshot.GetLineSpan(pos.Line);
            if (pos.Character < 0)
            {
                return span.Start;
            }
            else if (pos.Character < span.Length)
            {
                return span.Start + pos.Character;
            }
            else
            {
                return span.End;
            }
        }

        /// <summary>
        /// Converts char positions to line+column representations
        /// </summary>
        public Renvilia.LanguageServer.Protocol.Range ToRange(PHP.Text.Span span)
        {
            // The snapshot is read once, so both ends of the range are measured against the same
            // text.
            var snapshot = CurrentSnapshot;

            snapshot.GetLineColumnFromPosition(span.Start, out var startLine, out var startColumn);
            snapshot.GetLineColumnFromPosition(span.End, out var endLine, out var endColumn);
            return new Renvilia.LanguageServer.Protocol.Range(new Position(startLine, startColumn), new Position(endLine, endColumn));
        }

        public TextDocumentContext(TextDocument document)
        {
            TextDocument = document ?? throw new ArgumentNullException(nameof(document));
            Tokens = new TokensBuffer(document.SourceSnapshot, (LanguageFeatures)131056);
        }

        public void Changed(int position, ITextSnap snapshot)
        {
            Tokens.Invalidate(position, snapshot);
            _cache.Clear();
        }

        public void Dispose()
        {

        }
    }
}
