/*
 * Per-document state wrapped around a TextDocument: a token buffer kept in step with edits, a
 * cache of completion responses, and conversions between LSP positions and text offsets. The
 * constructor subscribes to TextChanged, and each change invalidates tokens from the edit start
 * and empties the cache; Dispose removes that subscription. Offsets and ranges are computed
 * against the snapshot that is current when they are called.
 */
using System;
using System.Collections.Concurrent;
using Renvilia.IntelliPHP.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.IntelliPHP.LanguageServer
{
    internal partial class TextDocumentContext : IDisposable
    {
        /// <summary>
        /// Gets reference to the document.
        /// </summary>
        public TextDocument TextDocument { get; }

        /// <summary>
        /// Gets reference to document's current snapshot.
        /// </summary>
        public ITextSnap CurrentSnapshot => TextDocument.CurrentSnapshot;

        /// <summary>
        /// Caches last codecompletion. (Could be something else, like signatures).
        /// </summary>
        public bool TryGetFromCache(int position, string selectedCompletion, out ComposeCompletionResponse result)
        {
            return _cache.TryGetValue(new PredictKey(position, selectedCompletion), out result);
        }
        public void StoreCache(int position, string selectedCompletion, ComposeCompletionResponse result)
        {
            _cache[new PredictKey(position, selectedCompletion)] = result;
        }
        /// <summary>
        /// A concurrent dictionary, so stores, lookups and the Clear in Document_TextChanged can
        /// come from different threads without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<PredictKey, ComposeCompletionResponse> _cache = new();
        struct PredictKey : IEquatable<PredictKey>
        {
            public int position;
            public string selectedCompletion;

            public PredictKey(int position, string selectedCompletion)
            {
                this.position = position;
                // Null becomes empty so GetHashCode does not dereference null for keys built here,
                // and a null selection and an empty one share one entry.
                this.selectedCompletion = selectedCompletion ?? string.Empty;
            }

            public bool Equals(PredictKey other)
            {
                return
                    other.position == this.position &&
                    other.selectedCompletion == this.selectedCompletion;
            }

            public override int GetHashCode() => position.GetHashCode() ^ selectedCompletion.GetHashCode();

            public override bool Equals(object obj)
            {
                return obj is PredictKey key && Equals(key);
            }
        }

        /// <summary>
        /// Gets the tokens of the document.
        /// </summary>
        public TokensBuffer Tokens { get; }

        public TextDocumentContext(TextDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            TextDocument = document;
            // Tokens start from the snapshot present at construction; later snapshots are passed
            // in through Invalidate.
            Tokens = new TokensBuffer(document.CurrentSnapshot, LanguageFeatures.Latest);

            // register events
            document.TextChanged += Document_TextChanged;
        }

        private void Document_TextChanged(object sender, TextDocumentEditEventArgs e)
        {
            // Only tokens from the edit's start onward are reset against the new snapshot. The
            // cache is emptied entirely because any edit can shift the offsets its keys are based
            // on.
            Tokens.Invalidate(e.Change.Span.Start, e.NewSnapshot);

            // Clear cache
            this._cache.Clear();
        }

        /// <summary>
        /// Dispose resources.
        /// </summary>
        public void Dispose()
        {
            // unregister events
            TextDocument.TextChanged -= Document_TextChanged;
        }
    }

    // document Position/Range mapping:
    partial class TextDocumentContext
    {
        /// <summary>
        /// Maps LSP <see cref="Position"/> to a position within text document.
        /// </summary>
        public int ToPosition(Position position)
        {
            if (position.Line < 0 || (position.Line == 0 && position.Character == 0))
            {
                return 0;
            }
            else if (position.Line >= CurrentSnapshot.Count)
            {
                // A line number at or past the line count maps to the end of the text.
                return CurrentSnapshot.TextLength;
            }
            else
            {
                var line = CurrentSnapshot.GetLineSpan(position.Line);

                if (position.Character >= 0)
                {
                    if (position.Character < line.Length)
                    {
                        return line.Start + position.Character; // inside the line
                    }
                    else
                    {
                        return line.End;
                    }
                }
                else
                {
                    return line.Start;
                }
            }
        }

        /// <summary>
        /// Maps text document span to LSP <see cref="Renvilia.LanguageServer.Protocol.Range"/>.
        /// </summary>
        public Renvilia.LanguageServer.Protocol.Range ToRange(Span span)
        {
            var snapshot = this.CurrentSnapshot;

            snapshot.GetLineColumnFromPosition(span.Start, out var startLine, out var startChar);
            snapshot.GetLineColumnFromPosition(span.End, out var endLine, out var endChar);

            // The two ends are mapped separately, so a zero-length span gives a range whose start
            // and end are equal.
            return new Renvilia.LanguageServer.Protocol.Range(
                new Position(startLine, startChar),
                new Position(endLine, endChar));
        }
    }
}
