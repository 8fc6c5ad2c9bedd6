/*
 * Stand-in for the text documents of Renvilia.LanguageServer: the open documents, kept current by
 * textDocument/didOpen, didChange (whole text or ranges) and didClose, with events on change and
 * close.
 */
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.Text.Snapshot;

namespace Renvilia.LanguageServer.TextDocument
{
    public class TextDocument
    {
        public TextDocument(ClientUri uri, int version, ITextSnap snapshot)
        {
            Uri = uri;
            Version = version;
            SourceSnapshot = snapshot;
        }

        public ClientUri Uri { get; }
        public int Version { get; internal set; }
        public ITextSnap SourceSnapshot { get; internal set; }

        /// <summary>Offset of the first character that differs between the two snapshots.</summary>
        public static int DetermineFirstChange(ITextSnap oldSnapshot, ITextSnap newSnapshot) =>
            oldSnapshot.GetText().AsSpan().CommonPrefixLength(newSnapshot.GetText());
    }

    public class TextDocumentEventArgs : EventArgs
    {
        public TextDocumentEventArgs(TextDocument document) => Document = document;

        public TextDocument Document { get; }
    }

    public class TextDocumentEditEventArgs : TextDocumentEventArgs
    {
        public TextDocumentEditEventArgs(TextDocument document, ITextSnap oldSnapshot, ITextSnap newSnapshot)
            : base(document)
        {
            OldSnapshot = oldSnapshot;
            NewSnapshot = newSnapshot;
        }

        public ITextSnap OldSnapshot { get; }
        public ITextSnap NewSnapshot { get; }
    }

    public class TextDocumentCollection
    {
        readonly System.Collections.Concurrent.ConcurrentDictionary<ClientUri, TextDocument> _documents = new();

        /// <summary>Handles the server's document notifications.</summary>
        public TextDocumentCollection(CommonLanguageServer server)
        {
            server.RegisterNotification("textDocument/didOpen", CommonRpcContext.Reader.DidOpenTextDocumentParams, Open);
            server.RegisterNotification("textDocument/didChange", CommonRpcContext.Reader.DidChangeTextDocumentParams, Change);
            server.RegisterNotification("textDocument/didClose", CommonRpcContext.Reader.DidCloseTextDocumentParams, Close);
        }

        public event EventHandler<TextDocumentEditEventArgs>? DocumentChanged;
        public event EventHandler<TextDocumentEventArgs>? DocumentClosed;

        public bool TryGetDocument(ClientUri uri, out TextDocument document) => _documents.TryGetValue(uri, out document!);

        void Open(DidOpenTextDocumentParams args)
        {
            var item = args.TextDocument;
            _documents[(ClientUri)item.Uri] = new TextDocument((ClientUri)item.Uri, item.Version, new TextSnap(item.Text));
        }

        void Change(DidChangeTextDocumentParams args)
        {
            if (!TryGetDocument((ClientUri)args.TextDocument.Uri, out var document)) return;
            var old = document.SourceSnapshot;
            var text = old.GetText();
            foreach (var change in args.ContentChanges)
            {
                if (change.Range == null)
                {
                    text = change.Text;
                    continue;
                }
                var snapshot = new TextSnap(text);
                int start = Offset(snapshot, change.Range.Start), end = Offset(snapshot, change.Range.End);
                text = string.Concat(text.AsSpan(0, start), change.Text, text.AsSpan(end));
            }
            document.SourceSnapshot = new TextSnap(text);
            document.Version = args.TextDocument.Version;
            DocumentChanged?.Invoke(this, new TextDocumentEditEventArgs(document, old, document.SourceSnapshot));
        }

        void Close(DidCloseTextDocumentParams args)
        {
            if (_documents.TryRemove((ClientUri)args.TextDocument.Uri, out var document))
            {
                DocumentClosed?.Invoke(this, new TextDocumentEventArgs(document));
            }
        }

        static int Offset(ITextSnap snapshot, Position position)
        {
            if (position.Line >= snapshot.Count) return snapshot.TextLength;
            var line = snapshot.GetLineSpan(position.Line);
            return Math.Min(line.Start + position.Character, line.End);
        }
    }
}
