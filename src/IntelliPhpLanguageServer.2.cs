using Renvilia.LanguageServer;
using Renvilia.LanguageServer.IPC;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Text;
using IIntelliPHPClient = Renvilia.LanguageServer.IPC.IIntelliPHPClient;
using IIntelliPHPServer = Renvilia.LanguageServer.IPC.IIntelliPHPServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.Syntax;
using System.Diagnostics;
using System.Text.Json;
using Renvilia.PHP.Text;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.VisualStudio.Features;
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPHP.LanguageServer.Protocol;
using Renvilia.Text.Snapshot;
using Renvilia.IntelliPHP.LanguageServer.Threading;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Range = Renvilia.LanguageServer.Protocol.Range;

using Renvilia.IntelliPHP.LanguageServer.Inference;

namespace Renvilia.IntelliPHP.LanguageServer;

internal sealed class IntelliPhpLanguageServer : CommonLanguageServer, ILogger, IIntelliPHPServer
{
    /// <summary>
    /// Startup options.
    /// </summary>
    private readonly ServerOptions options;

    /// <summary>
    /// Synchronization context scheduler used for model predictions execution. Used to warranty a single-threaded execution for both <see cref="Initialize"/> and <see cref="ComposeCompletion(ComposeCompletionParams, CancellationToken)"/>.
    /// </summary>
    private readonly SingleThreadedSynchronizationContext _syncContext;

    private readonly SynchronizationContextTaskScheduler _syncScheduler;

    /// <summary>
    /// Optional. Initialized at later snapshot.
    /// </summary>
    private TaskCompletionSource<PhpModelInference> model;
    
    private Task<PhpModelInference> GetModelAsync() => model.Task;

    /// <summary>
    /// Open text documents.
    /// </summary>
    private readonly TextDocumentCollection documents;

    private TextDocumentContext? _context;

    private int _pipes_count;
    private readonly System.Collections.Concurrent.ConcurrentBag<IDisposable> _pipes = new();

    private bool TryGetDocumentContext(ClientUri uri, out TextDocumentContext? context)
    {
        // Fast path: only one document context is kept, reused while the same URI is asked for
        // again.
        var current = _context;
        if (current != null && current.TextDocument.Uri.Equals(uri))
        {
            context = current;
            return true;
        }

        if (documents.TryGetDocument(uri, out var document))
        {
            // Swaps in a fresh context for another document and disposes the one it replaces,
            // which drops that context's cache.
            Interlocked.Exchange(ref _context, new TextDocumentContext(document))?.Dispose();
            context = _context;
            // Returns whatever _context holds after the swap, so if another call replaced it in
            // between, the URI check fails and this returns false.
            return context.TextDocument.Uri.Equals(uri);
        }

        context = null;
        return false;
    }

    /// <summary>
    /// Called by the callback of <see cref="documents"/> on completion request to handle completion items.
    /// </summary>
    /// <param name="args"></param>
    /// <param name="cancellation"></param>
    /// <returns></returns>
    [RpcMethod("renvilia/composeCompletion")]
    private async ValueTask<ComposeCompletionResponse?> ComposeCompletion(ComposeCompletionParams args, CancellationToken cancellation)
    {
        // Cancels the token of the previous completion request before starting this one, so at
        // most one completion prediction stays live and an older request still queued on the model
        // thread sees its token cancelled.
        CancelPending();
        // Yields so the rest of this handler runs after the current dispatch returns; the model
        // work itself is queued on the single-threaded scheduler, the same one Initialize uses.
        await Task.Yield(); // dunno, but we have to respond late, keep single threaded together with Initialize

        if (TryGetDocumentContext((ClientUri)args.TextDocument.Uri, out var context) && !cancellation.IsCancellationRequested)
        {
            var pending = CreatePending(cancellation);

            var tokenpos = context.ToPosition(args.position);
            var tindex = context.Tokens.FindTokenAt(tokenpos);
            var hit = context.Tokens[tindex];
            var replaceAt = tokenpos;
            var replaceRange = new Range(args.position, 0);
            var typedText = string.Empty;

            // use cached value:
            if (context.TryGetFromCache(tokenpos, args.selectedCompletion, out var response))
            {
                return response;    // cached
            }

            // Only applies when the cursor sits exactly at the start of a token and an item is
            // selected and a token stands before it; that token then decides what gets replaced.
            if (tokenpos == hit.Span.Start && args.selectedCompletion != null && tindex > 0)
            {
                // try to recover original token we have hit when cursor is not between the tokens, eg:
                // "<?php $a\ncl|ss" where token tindex is already "class" token,
                // but we want to take "$a" token instead to replace it with "$array = []" completion item

                // use the token before the one we have hit:
                var before = context.Tokens[tindex - 1];
                if (!before.IsWhitespace && !before.IsComment &&
                    before.Category != TokenCategory.Operator && // ignore ++ -- .. operators, weird syntax
                    before.Category != TokenCategory.Keyword // ignore keywords - they are not max munch, unlike PHP identifiers
                    )
                {
                    if ((hit.IsWhitespace || hit.IsComment || hit.Category == TokenCategory.Operator || hit.Category == TokenCategory.Keyword))
                    {
                        // we hit behind comment or whitespace
                        // or the token is weird, operator or keyword (see isword below)

                        // not know whether we are writing a different word,
                        // use the original token:
                        hit = before;
                        // fallthrough
                    }
                }

                // use the token if we are removing whitespace or comment:
                if (before.Token == Tokens.T_VARIABLE)
                {
                    hit = before; // {$array}[0]|
                }
                else if (before.Category == TokenCategory.Operator && (hit.IsWhitespace || hit.IsComment))
                {
                    // we are replacing preceeding operator ($a++|) that has no meaning when adding paren-preceeding code:
                    // - increment/decrement operators only
                    if (before.Token != Tokens.T_PLUS_PLUS && before.Token != Tokens.T_MINUS_MINUS && before.Token != Tokens.T_POW)
                    {
                        return null; // block completions, the text won't be valid
                    }
                    // fallthrough
                }
            }

            // No prediction inside comments, doc comments, strings, string literals or at T_END,
            // and none for a token with an invalid span; these all fall through to the final null.
            if (!(hit.IsComment || hit.Token == Tokens.T_END || hit.Token == Tokens.T_COMMENT || hit.Category == TokenCategory.String || hit.Category == TokenCategory.StringLiteral || hit.Token == Tokens.T_DOC_COMMENT) &&
                hit.Span.IsValid)
            {
                if (args.selectedCompletion != null)
                {
                    // NOTE: vscode only makes use of the range if the items do not start with "more" text (it would add duplicate text):
                    // replacing identifier:
                    if (hit.Token == Tokens.T_VARIABLE ||
                        (!hit.IsWhitespace && hit.Category != TokenCategory.Operator && hit.Category != TokenCategory.Keyword))
                    {
                        replaceAt = hit.Span.Start;
                        replaceRange = context.ToRange(hit.Span);
                        typedText = context.Tokens.GetText(hit.Span);
                    }
                    // fallthrough
                }

                // Checked after the replace range is chosen but before waiting for the model, so
                // blocked positions never queue work on the model thread.
                if (ShouldStopPrediction(context.CurrentSnapshot, Math.Min(args.position.Line, context.CurrentSnapshot.Count - 1), tokenpos))
                {
                    ((ILogger)this).LogMessage("Not allowed prediction location");
                    return null;
                }

                var model = await GetModelAsync();
                // Runs on the single model thread with the pending token, which is cancelled
                // either by the client's token or by the next ComposeCompletion. The outer
                // CancellationToken is default, so a queued call still reaches Predict, which gets
                // the pending token.
                var generation = await _syncScheduler.InvokeAsync(() => model.Predict(PredictContext.CreateContext(context.TextDocument.Uri.ToString(), context.Tokens, tindex, args.selectedCompletion, typedText, context.CurrentSnapshot, replaceAt, model.GetNormalizer()), pending), default(CancellationToken));

                response = new ComposeCompletionResponse()
                {
                    Suggestions = generation!,
                    Range = replaceRange,
                };

                // A request cancelled while the model was running returns null and is not cached,
                // so a stale prediction is never stored for this position.
                if (pending.IsCancellationRequested == false)
                {
                    context.StoreCache(tokenpos, args.selectedCompletion, response);
                    return response;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Checks whether the completion should be cancelled (no prediction) because
    /// the cursor is siting at the "prefix" of incomplete line.
    /// This can help providing the correct completion when possible.
    /// </summary>
    private static bool ShouldStopPrediction(ITextSnap snap, int lineIndex, int pos)
    {
        var lsp = snap.GetLineSpan(lineIndex);
        // The full line without its line break is compared with the text from the line start to
        // the cursor; the filter decides from both whether the cursor is mid-line outside braces.
        var line = snap.GetTextAsSpan(lsp).TrimEnd("\n\r");  // entire line
        var lineAtStart = snap.GetTextAsSpan(Span.FromBounds(lsp.Start, pos));        // line trimmed to position

        return PredictionLocationFilter.IsCursorInMiddleOfLineOutsideBraces(line, lineAtStart);
        
    }

    /// <summary>
    /// Called by the callback of <see cref="documents"/> on <see cref="IIntelliPHPServer.Predict(string, int)"/> method invocation.
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    [RpcMethod("renvilia/predict")]
    private async ValueTask<GenerationResponse?> DoPredict(PredictParams args, CancellationToken cancellation)
    {
        // Both the model lookup and Predict run on the single model thread, so pipe and RPC
        // predictions never overlap with completions.
        return await _syncScheduler.InvokeAsync(async () =>
        {
            var model = await GetModelAsync();
            return model.Predict(args.Request, args.Config, cancellation);
        }, cancellation);
    }

    /// <summary>
    /// Called by the callback of <see cref="documents"/> on <see cref="GetModelInfo(CancellationToken)"/> method invocation. 
    /// </summary>
    /// <param name="cancellation"></param>
    /// <returns></returns>
    [RpcMethod("renvilia/getModelInfo")]
    private async ValueTask<ModelInfo> GetModelInfo(CancellationToken cancellation)
    {
        var model = await GetModelAsync();
        return model.GetModelInfo();
    }

    public override void Dispose()
    {
        _syncContext.Dispose();
        foreach (var pipe in _pipes)
            pipe.Dispose();

        base.Dispose();
    }

    #region ILogger

    bool ILogger.IsEnabled => IsRenviliaInternalUser;

    private static bool IsRenviliaInternalUser
    {
        get
        {
            var user = Environment.GetEnvironmentVariable("RENVILIA_INTERNALUSER");
            return (user != null && user.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }

    void ILogger.LogMessage(string message)
    {
        if (!((ILogger)this).IsEnabled)
            return;
        
        MessageWriter.WriteMessage(message, MessageType.Log);
    }

    #endregion

    #region IIntelliPHPServer

    string? IIntelliPHPServer.Predict(string uri, int position)
    {
        if (TryGetDocumentContext((ClientUri)uri, out var context))
        {
            var pos = position;

            // Looks in the cache with no selected completion, the same key ComposeCompletion uses
            // when no item is selected. A cache miss blocks the pipe caller until the model thread
            // finishes. Only the first suggestion's text is returned.
            var items = (context.TryGetFromCache(pos, null, out var cached))
                ? cached.Suggestions
                : _syncScheduler.InvokeAsync(async () =>
                  {
                      var model = await GetModelAsync();
                      return model.Predict(PredictContext.CreateContext(context.TextDocument.Uri.ToString(), context.Tokens, tindex: context.Tokens.FindTokenAt(pos),
                          null, string.Empty, context.CurrentSnapshot, pos, model.GetNormalizer()), default(CancellationToken));
                  }, default(CancellationToken)).GetAwaiter().GetResult();

            if (items != null && items.Count > 0)
            {
                return items[0].Text;
            }
        }

        return null;
    }
    string? IIntelliPHPServer.ComposeSummary(string code, string language)
    {
        return null;
    }

    #endregion

    #region IntelliPhpLanguageServer

    public IntelliPhpLanguageServer(ServerOptions options, CommonMessageReader requestReader, CommonMessageWriter messageHandler)
        : base(requestReader, messageHandler)
    {
        this._syncContext = new SingleThreadedSynchronizationContext();
        this._syncScheduler = new SynchronizationContextTaskScheduler(this._syncContext);
        // The TaskCompletionSource is created with this as its state. Every model request waits on
        // its task until Initialize sets a result or an exception.
        this.model = new TaskCompletionSource<PhpModelInference>(this);

        this.options = options;
        this.documents = new TextDocumentCollection(this);

        // watch the text documents:
        this.documents.DocumentClosed += Documents_DocumentClosed;
    }

    /// <summary>
    /// Starts polling the incoming messages.
    /// </summary>
    public async ValueTask RunAsync(CancellationToken token = default)
    {
        while (!IsDisposed && !token.IsCancellationRequested && !RequestReader.IsDisposed)
        {
            // Waits up to 2000 ms per loop; after a wait with no request, the server disposes
            // itself once the client process is no longer running.
            if (await RequestReader.WaitForRequestAsync(2000) && RequestReader.TryGetRequest(out var request))
            {
                ProcessRequest(request);
            }
            else
            {
                if (ClientProcessIsRunning == false)
                {
                    Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Allows resolving token at given position for predicting next token.
    /// </summary>
    private CancellationTokenSource? _pending;

    private CancellationToken CreatePending(CancellationToken cancellation = default(CancellationToken))
    {
        // Overwrites _pending without disposing the previous source; CancelPending disposes
        // whatever source is current when it runs.
        var pending = _pending = new CancellationTokenSource();

        // Ties the client's cancellation to the pending source. Exceptions are swallowed because
        // the source may already be disposed by CancelPending.
        cancellation.Register(() =>
        {
            try
            {
                pending.Cancel();
            }
            catch { /* ignore */ }
        });

        return pending.Token;
    }

    private void CancelPending()
    {
        var pending = Interlocked.Exchange(ref _pending, null);

        if (pending != null)
        {
            try
            {
                pending.Cancel();
                pending.Dispose(); // to be sure
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// handler to remove documents.
    /// </summary>
    private void Documents_DocumentClosed(object? sender, TextDocumentEventArgs e)
    {
        // Reference comparison, so the cached context is dropped only when the closed document is
        // the same instance it wraps.
        if ((object?)_context?.TextDocument == e.Document)
        {
            Interlocked.Exchange(ref _context, null)?.Dispose();
        }
    }

    /// <summary>
    /// Initialize the server with client's preferences and returns the server's capabilities.
    /// </summary>
    protected override InitializeResult Initialize(InitializeParams @params)
    {
        // Simply adding this task into _syncContext causes the context to post and execute the task.
        // By setting property model.Task, the ComposeCompletion method is notified.
        _syncScheduler.InvokeAsync(() =>
        {
            try
            {
                var model = new PhpModelInference(options.ModelPath, options.Snippets, this);
                this.model.SetResult(model);
            }
            catch (Exception ex)
            {
                this.model.SetException(ex);
            }
        }, default(CancellationToken));

        return new InitializeResult
        {
            Capabilities = new ServerCapabilities
            {
                TextDocumentSync = new TextDocumentSyncOptions
                {
                    Change = TextDocumentSyncKind.Full,
                    OpenClose = true,
                },
            }
        };
    }

    private static readonly PhpFeature IntelliPhpFeature = new PhpFeature("IntelliPhpFeature", "https://docs.renvilia.com/vscode/editor/intelliphp", featureLevel: LicenseFeatureLevel.Elite);

    [RpcMethod("renvilia/createNamedPipe")]
    private async ValueTask<string> CreateNamedPipe(CancellationToken cancellationToken)
    {
        await Task.Yield();

        // The pipe name combines the process id with a counter that increases on each call, so
        // every request gets its own name within this process.
        var name = $"pipe_p{Process.GetCurrentProcess().Id}#{Interlocked.Increment(ref _pipes_count)}";
        var pipe = new PipeServerWithCallback<IIntelliPHPClient, IIntelliPHPServer>(new NetJsonPipeSerializer(), name, () => this);
        _pipes.Add(pipe);

        // The pipe waits for a client in the background and the name is returned at once;
        // callbacks are served by this server instance.
        _ = Task.Run(async () => await pipe.WaitForConnectionAsync(default(CancellationToken)));

        return name;
    }

    protected override void RegisterMethods()
    {
        RegisterIntelliPhpLanguageServerMethods();

        base.RegisterMethods();
    }

    private void RegisterIntelliPhpLanguageServerMethods()
    {
        this.RegisterRequest<ComposeCompletionParams, ComposeCompletionResponse?>("renvilia/composeCompletion", RpcContext.Reader.ComposeCompletionParams, RpcContext.Writer.ComposeCompletionResponse, ComposeCompletion);
        this.RegisterRequest<PredictParams, GenerationResponse?>("renvilia/predict", RpcContext.Reader.PredictParams, RpcContext.Writer.GenerationResponse, DoPredict);
        this.RegisterRequest<JsonElement, ModelInfo>("renvilia/getModelInfo", CommonRpcContext.Reader.JsonElement, RpcContext.Writer.ModelInfo, (_, c) => GetModelInfo(c));
        this.RegisterRequest<JsonElement, string>("renvilia/createNamedPipe", CommonRpcContext.Reader.JsonElement, CommonRpcContext.Writer.String, (_, c) => CreateNamedPipe(c));
    }

    #endregion
}
