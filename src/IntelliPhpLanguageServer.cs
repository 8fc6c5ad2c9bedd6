/*
 * Serves code-completion requests for PHP documents over JSON-RPC and answers each one with model
 * suggestions for the cursor position. Initialize queues the model load on a single-threaded
 * scheduler and completes a shared model task. Every request that needs the model awaits that
 * task, and every prediction runs on the same scheduler. Open documents live in a collection whose
 * close and change events keep one cached document context current. Completion requests reuse that
 * context for tokens, snapshot and result cache. Each new completion request cancels the one still
 * pending, and a result is cached only if its request was not cancelled by then.
 */
using Renvilia.IntelliPHP.LanguageServer.Inference;
using Renvilia.IntelliPHP.LanguageServer.Protocol;
using Renvilia.IntelliPHP.LanguageServer.Threading;
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPhp.ModelInference;
using Renvilia.IntelliPhp.ModelInference.Utils;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.IPC;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Features;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.IntelliPHP.LanguageServer;

internal sealed class IntelliPhpLanguageServer : CommonLanguageServer, ILogger, IIntelliPHPServer
{
    private readonly ServerOptions options;

    // SingleThreadedSynchronizationContext is a strict requirement enforced by TF-IDF TokenPrediction implementation.
    // It needs to store a state on a single thread and therefore all methods using it need to access it on the single thread.
    private readonly SingleThreadedSynchronizationContext _syncContext = new SingleThreadedSynchronizationContext();
    /// <summary>
    /// Runs delegates on the single thread of _syncContext; the model load and every prediction
    /// call go through it.
    /// </summary>
    private readonly SynchronizationContextTaskScheduler _syncScheduler;

    /// <summary>
    /// Completed by Initialize with either the loaded model or the load exception; until then every
    /// awaiter of GetModelAsync waits, and after a failure each one receives that exception.
    /// </summary>
    private TaskCompletionSource<PhpModelInference> model;
    private readonly TextDocumentCollection documents;
    /// <summary>
    /// The one context held at a time, for the most recently requested document; it is replaced
    /// when another document is asked for, cleared on close and updated on change.
    /// </summary>
    private TextDocumentContext? _context;
    /// <summary>
    /// Cancellation source of the latest completion request; CancelPending swaps it out so a newer
    /// request stops an older prediction.
    /// </summary>
    private CancellationTokenSource? _pending;

    private Task<PhpModelInference> GetModelAsync() => model.Task;

    /// <summary>
    /// Returns the cached context when its URI matches; otherwise builds a context for the open
    /// document, swaps it in and disposes the previous one, and fails when the collection does not
    /// have the document. Example: asking for file B while A is cached replaces A's context, so a
    /// later request for A rebuilds it.
    /// </summary>
    private bool TryGetDocumentContext(ClientUri uri, out TextDocumentContext context)
    {
        var current = _context;
        if (current != null)
        {
            if (current.TextDocument.Uri.Equals(uri))
            {
                context = current;
                return true;
            }
        }

        if (documents.TryGetDocument(uri, out var document))
        {
            Interlocked.Exchange(ref _context, new TextDocumentContext(document))?.Dispose();
            context = _context;
            return context.TextDocument.Uri.Equals(uri);
        }
        context = null;
        return false;
    }

    /// <summary>
    /// Clearing the cached context on close means the next lookup for that URI has to go through
    /// the document collection again.
    /// </summary>
    private void Documents_DocumentClosed(object? sender, TextDocumentEventArgs e)
    {
        if (_context?.TextDocument == e.Document)
            Interlocked.Exchange(ref _context, null)?.Dispose();
    }

    /// <summary>
    /// Gives the cached context the first changed location and the new snapshot so it can update
    /// from that point; edits to other documents are ignored because only one context is held.
    /// </summary>
    private void Documents_DocumentChanged(object? sender, TextDocumentEditEventArgs e)
    {
        if (_context?.TextDocument == e.Document)
            _context.Changed(TextDocument.DetermineFirstChange(e.OldSnapshot, e.NewSnapshot), e.NewSnapshot);
    }

    public IntelliPhpLanguageServer(ServerOptions options, CommonMessageReader requestReader, CommonMessageWriter messageWriter)
        : base(requestReader, messageWriter)
    {
        _syncScheduler = new SynchronizationContextTaskScheduler(_syncContext);
        // The server is passed as the task's AsyncState; the task stays incomplete until the
        // scheduled load in Initialize sets a result or an exception.
        model = new TaskCompletionSource<PhpModelInference>(this);
        this.options = options;

        documents = new TextDocumentCollection(this);
        documents.DocumentClosed += Documents_DocumentClosed;
        documents.DocumentChanged += Documents_DocumentChanged;
    }

    /// <summary>
    /// Takes the cursor's whole line without its trailing line break, plus the text from the start
    /// of the line up to the cursor offset, and lets the location filter decide whether the cursor
    /// sits mid-line outside braces, where no prediction is made.
    /// </summary>
    private static bool ShouldStopPrediction(Renvilia.Text.Snapshot.ITextSnap snapshot, int tokenline, int position)
    {
        var spanLineOfToken = snapshot.GetLineSpan(tokenline);
        var textOnLine = snapshot.GetTextAsSpan(spanLineOfToken).TrimEnd("\n\r".AsSpan());
        var prefixOfToken = snapshot.GetTextAsSpan(Span.FromBounds(spanLineOfToken.Start, position));

        return PredictionLocationFilter.IsCursorInMiddleOfLineOutsideBraces(textOnLine, prefixOfToken);
    }

    /// <summary>
    /// Makes a fresh source the new pending one and links the caller's token to it, so either a
    /// newer request (through CancelPending) or a client cancellation stops the prediction.
    /// Exceptions from Cancel are swallowed because CancelPending may already have disposed the
    /// source.
    /// </summary>
    private CancellationToken CreatePending(CancellationToken token = default)
    {
        var pending = (_pending = new CancellationTokenSource());
        token.Register(() =>
        {
            try { pending.Cancel(); } catch { }
        });
        return pending.Token;
    }

    /// <summary>
    /// Atomically takes the pending source, so only one caller cancels and disposes it; later calls
    /// find null and do nothing.
    /// </summary>
    private void CancelPending()
    {
        var pending = Interlocked.Exchange(ref _pending, null);
        if (pending != null)
        {
            try
            {
                pending.Cancel();
                pending.Dispose();
            }
            catch { }
        }
    }

    /// <summary>
    /// Polls for requests in two-second waits and processes them one at a time in arrival order;
    /// when no request arrives and the client process is reported as not running, the server
    /// disposes itself and the loop ends.
    /// </summary>
    public async ValueTask RunAsync(CancellationToken token = default)
    {
        while (!IsDisposed && !token.IsCancellationRequested && !RequestReader.IsDisposed)
        {
            if (await RequestReader.WaitForRequestAsync(2000) && RequestReader.TryGetRequest(out var request))
            {
                ProcessRequest(request);
            }
            else if (ClientProcessIsRunning == false)
            {
                Dispose();
                break;
            }
        }
    }

    protected override InitializeResult Initialize(InitializeParams @params)
    {
        // The load is queued and not awaited, so the initialize reply (incremental sync,
        // open/close notifications) goes out before the model is ready.
        _syncScheduler.InvokeAsync(() =>
        {
            try
            {
                // loads the model itself, after initialization the result is cached and the task is completed
                model.SetResult(new PhpModelInference(options.ModelPath, !options.Snippets, this));
            }
            catch (Exception ex)
            {
                model.SetException(ex);
            }
        });

        return new InitializeResult()
        {
            Capabilities = new ServerCapabilities()
            {
                TextDocumentSync = new TextDocumentSyncOptions()
                {
                    Change = TextDocumentSyncKind.Incremental,
                    OpenClose = true,
                }
            }
        };
    }

    /// <summary>
    /// Completion prediction under cursor.
    /// </summary>
    [RpcMethod("renvilia/composeCompletion")]
    private async ValueTask<ComposeCompletionResponse?> ComposeCompletion(ComposeCompletionParams args, CancellationToken cancellation)
    {
        // Cancelling first stops any prediction that is still running for an earlier cursor
        // position.
        CancelPending();

        // Yield to non pending inputs, a new input cancels the pending task
        await Task.Yield();

        // Do not proceed if it's processed for modified/closed/other file
        if (!TryGetDocumentContext((ClientUri)args.TextDocument.Uri, out var context) || cancellation.IsCancellationRequested)
        {
            return null;
        }
        var pending = CreatePending(cancellation);

        // Find token on the position and being typed on
        var position = context.ToPosition(args.position);
        // tindex is the index of the token at the cursor offset; replaceAt starts at the cursor
        // and moves back to the token start when a typed token is being completed.
        var tindex = context.Tokens.FindTokenAt(position);
        var token = context.Tokens[tindex];
        var replaceAt = position;

        // Prepare the result, prediction start and typed text.
        var range = new Range(args.position, 0);
        // By default nothing is replaced: an empty range at the cursor and no typed text.
        var typedText = string.Empty;

        // Use cached result.
        // Generally it does not happen, predictions are triggered just once per location.
        // When a new completion is accepted, previous prediction is cached.
        // Predictions are cached rather within IPredictionCompletionHandler to capture queries earlier than prediction.
        // So basically cache is not that usefull, but a good measure against multiple parallel requests. 

        if (context.TryGetFromCache(position, args.selectedCompletion, out var cachedResult))
        {
            return cachedResult;
        }

        // Workaround for a case when something partial will be inserted and it can not be distinguished which
        // token is being typed on.

        // for example:
        //        $a->myProp
        // becomes
        //        $a->#{Insert("()")}#myProp
        // will result $a->(#{Insert("()")}#myProp) because Insert is partial identifier,
        // but not tokenized as PartialKeyword or PartialIdentifier, because of parser's internals.

        // Using token before will give better results if previous chosen completion insert a continuation.
        // If previous completition is a keyword it does not need that, partial keyword will be used instead.

        if (position == token.Span.Start && args.selectedCompletion != null && tindex > 0)
        {
            // The token just before the cursor; when it is word-like and the current token is
            // whitespace, a comment, punctuation or an operator, prediction continues from the
            // earlier token instead.
            var before = context.Tokens[tindex - 1];
            if (!before.IsWhitespace && !before.IsComment && before.Category != TokenCategory.Punctuation && before.Category != TokenCategory.Operator)
            {
                if (token.IsWhitespace || token.IsComment || token.Category == TokenCategory.Punctuation || token.Category == TokenCategory.Operator)
                {
                    // fix token to be before
                    token = before;
                }
            }

            // A variable just before the cursor always becomes the token, whatever the current
            // token is.
            if (before.Token == Tokens.T_VARIABLE)
            {
                token = before;
            }
            else if (before.Category == TokenCategory.Punctuation)
            {
                // After punctuation followed by whitespace or a comment, only {, : and ; let the
                // request go on; any other punctuation returns no result.
                if (token.IsWhitespace || token.IsComment)
                {
                    // ignoring { token because it starts a statement "; $client->{( ... )}"
                    // ignoring : as well (e.g. inner function within a class cannot have $this+'var')
                    // ignoring ; as well
                    if (before.Token != Tokens.T_OPEN_CURLY_BRACES && before.Token != Tokens.T_COLON && before.Token != Tokens.T_SEMI_COLON)
                        return null;
                }
            }
        }

        // Do not make sense
        // 1) filter tokens that are not worth predicting
        if (token.IsComment || token.Token == Tokens.EOF || token.Token == Tokens.T_QUOTE || token.Category == TokenCategory.StringLiteral || token.Category == TokenCategory.Html || token.Token == Tokens.T_INLINE_HTML || !token.Span.IsValid)
        {
            return null;
        }

        if (args.selectedCompletion != null)
        {
            // When user selected a completion, with a new char, tokenizer will tokenize after the whitespace so it will not know which token was being selected on.
            // But parser will. In such cases tokenizer will not provide the right prefix to replace, expects that the char after the classified token is written.
            // So fix it here, just in case. It seems that there is no case to be done, when parser is desicive, but tokenizer not.
            // Unless it is a variable which will be displayed in the suggestions.
            if (token.Token == Tokens.T_VARIABLE || (!token.IsWhitespace && token.Category != TokenCategory.Operator && token.Category != TokenCategory.Punctuation))
            {
                // some text typed on token, get text from 'start_of_token' to 'position'
                range = context.ToRange(token.Span);
                typedText = context.Tokens.GetText(token.Span);
                replaceAt = token.Span.Start;
            }
        }

        // 2) Some placing where "ending on the same line" is not relevant, to do not wait until we wrote until the end of line.
        //    Try if the model will be able to predict anything from what is left here.
        if (ShouldStopPrediction(context.CurrentSnapshot, Math.Min(args.position.Line, context.CurrentSnapshot.Count - 1), position))
        {
            ((ILogger)this).LogMessage("Not allowed prediction location");
            return null;
        }

        // Waits here until the model has loaded; if loading failed, awaiting rethrows that
        // exception into this request.
        var model = await GetModelAsync();

        ComposeCompletionResponse response = new();
        // The prediction context carries the tokens, chosen token index, selection, typed prefix,
        // snapshot and replace offset; prediction runs on the single-threaded scheduler and
        // receives the pending token.
        response.Suggestions = await _syncScheduler.InvokeAsync<IList<Suggestion>>(() => model.Predict(PredictContext.CreateContext(context.TextDocument.Uri.ToString(), context.Tokens, tindex, args.selectedCompletion, typedText, context.CurrentSnapshot, replaceAt, model.GetNormalizer()), pending));
        response.Range = range;
        // If a newer request or a client cancellation arrived during prediction, null is returned
        // and nothing is cached, so stale suggestions are neither stored nor sent.
        if (!pending.IsCancellationRequested)
        {
            context.StoreCache(position, args.selectedCompletion, response);
        }
        else
        {
            return null;
        }
        return response;
    }

    /// <summary>
    /// Raw predictions from the model without context and preprocessing.
    /// </summary>
    [RpcMethod("renvilia/predict")]
    private async ValueTask<GenerationResponse> DoPredict(PredictParams args, CancellationToken cancellation)
    {
        // The model is awaited inside the scheduled delegate, so the raw prediction itself runs on
        // the single-threaded scheduler with the client's token.
        return await _syncScheduler.InvokeAsync(async () => (await GetModelAsync()).Predict(args.Request, args.Config, cancellation), cancellation);
    }

    [RpcMethod("renvilia/getModelInfo")]
    private async ValueTask<ModelInfo> GetModelInfo(CancellationToken cancellation)
    {
        // Only waits for the model; the info is read outside the single-threaded scheduler.
        return (await GetModelAsync()).GetModelInfo();
    }

    protected override void RegisterMethods()
    {
        RegisterIntelliPhpLanguageServerMethods();

        base.RegisterMethods();
    }

    #region Exiting

    public override void Dispose()
    {
        _syncContext.Dispose();
        foreach (var pipe in _pipes)
            pipe.Dispose();

        base.Dispose();
    }

    #endregion

    bool ILogger.IsEnabled => IsRenviliaInternalUser;

    /// <summary>
    /// Logging is enabled only when a specific environment variable equals "true" in any letter
    /// case; otherwise LogMessage drops every message.
    /// </summary>
    private static bool IsRenviliaInternalUser =>
        Environment.GetEnvironmentVariable("RENVILIA_INTERNALUSER") is string s && s.Equals("true", StringComparison.OrdinalIgnoreCase);

    void ILogger.LogMessage(string message)
    {
        if (((ILogger)this).IsEnabled) MessageWriter.WriteMessage(message, MessageType.Log);
    }

    #region IIntelliPHPServer

    /// <summary>
    /// Blocking counterpart of the completion request that treats position as a document offset. It
    /// uses the cached result for that offset when present, and otherwise waits for a scheduled
    /// prediction that has no selection, no typed text and no cancellation. It returns the first
    /// suggestion's text, or null when the document is not open or nothing is predicted.
    /// </summary>
    string IIntelliPHPServer.Predict(string uri, int position)
    {
        if (TryGetDocumentContext((ClientUri)uri, out var context))
        {
            var getPredictions = () => _syncScheduler.InvokeAsync(async () =>
            {
                var model = await GetModelAsync();
                return model.Predict(PredictContext.CreateContext(
                    context.TextDocument.Uri.ToString(),
                    context.Tokens,
                    context.Tokens.FindTokenAt(position),
                    null,
                    string.Empty,
                    context.CurrentSnapshot,
                    position,
                    model.GetNormalizer()),
                    default);
            });

            IList<Suggestion>? completions;
            if (context.TryGetFromCache(position, null, out var cachedResult))
            {
                completions = cachedResult.Suggestions;
            }
            else
            {
                // Blocks the calling thread through both the model load and the prediction.
                completions = getPredictions().GetAwaiter().GetResult();
            }

            if (completions != null && completions.Count > 0)
            {
                return completions[0].Text;
            }
        }

        return null;
    }

    private DocModelInference? _docModel;

    /// <summary>
    /// Summary of the given code from the doc-summary model, loaded on first use; both run on the
    /// single-threaded scheduler.
    /// </summary>
    string IIntelliPHPServer.ComposeSummary(string code, string language)
    {
        return _syncScheduler.InvokeAsync(() => (_docModel ??= new DocModelInference(this)).PredictSummary(code)).GetAwaiter().GetResult();
    }

    private int _pipes_count;
    private readonly System.Collections.Concurrent.ConcurrentBag<IDisposable> _pipes = new();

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

    #endregion

    #region RPC registration
    private void RegisterIntelliPhpLanguageServerMethods()
    {
        // Each RPC name is paired with a reader for its parameters and a writer for its response;
        // getModelInfo accepts any JSON value and ignores it.
        this.RegisterRequest(
            "renvilia/composeCompletion",
            RpcContext.Reader.ComposeCompletionParams,
            RpcContext.Writer.ComposeCompletionResponse,
            ComposeCompletion);

        this.RegisterRequest(
            "renvilia/predict",
            RpcContext.Reader.PredictParams,
            RpcContext.Writer.GenerationResponse,
            DoPredict);

        this.RegisterRequest(
            "renvilia/getModelInfo",
            CommonRpcContext.Reader.JsonElement,
            RpcContext.Writer.ModelInfo,
            (JsonElement _, CancellationToken cancellation) => GetModelInfo(cancellation));

        this.RegisterRequest(
            "renvilia/createNamedPipe",
            CommonRpcContext.Reader.JsonElement,
            CommonRpcContext.Writer.String,
            (JsonElement _, CancellationToken cancellation) => CreateNamedPipe(cancellation));
    }
    #endregion
}
