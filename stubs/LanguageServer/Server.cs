/*
 * Stand-in for the server base of Renvilia.LanguageServer: dispatches JSON-RPC requests and
 * notifications to registered handlers, answers initialize, shutdown, exit and $/cancelRequest, and
 * knows whether the client process named at initialize still runs. Also the IPC interfaces that
 * another process of the editor calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Server;

namespace Renvilia.LanguageServer
{
    /// <summary>A document URI; two URIs are equal when they are equal once percent-decoded.</summary>
    public sealed class ClientUri : IEquatable<ClientUri>
    {
        readonly string _uri;
        readonly string _key;

        ClientUri(string uri)
        {
            _uri = uri;
            _key = Uri.UnescapeDataString(uri);
        }

        public static explicit operator ClientUri(string uri) => new ClientUri(uri);

        public bool Equals(ClientUri? other) => other != null && other._key == _key;

        public override bool Equals(object? obj) => Equals(obj as ClientUri);

        public override int GetHashCode() => _key.GetHashCode();

        public override string ToString() => _uri;
    }

    public abstract class CommonLanguageServer : IDisposable
    {
        readonly Dictionary<string, Func<RpcRequest, CancellationToken, Task>> _methods = new();
        readonly ConcurrentDictionary<string, (CancellationTokenSource Cancellation, Task Task, string Method)> _running = new();

        protected CommonLanguageServer(CommonMessageReader requestReader, CommonMessageWriter messageWriter)
        {
            RequestReader = requestReader;
            MessageWriter = messageWriter;
            RegisterMethods();
        }

        public CommonMessageReader RequestReader { get; }

        public CommonMessageWriter MessageWriter { get; }

        public bool IsDisposed { get; private set; }

        /// <summary>The client's process id from initialize, if it gave one.</summary>
        public int? ClientProcessId { get; private set; }

        /// <summary>Null while the client named no process; otherwise whether that process runs.</summary>
        public bool? ClientProcessIsRunning
        {
            get
            {
                if (ClientProcessId is not int id) return null;
                try
                {
                    using var process = Process.GetProcessById(id);
                    return !process.HasExited;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }

        protected abstract InitializeResult Initialize(InitializeParams args);

        protected virtual void RegisterMethods()
        {
            RegisterRequest("initialize", CommonRpcContext.Reader.InitializeParams, CommonRpcContext.Writer.InitializeResult, (args, _) =>
            {
                ClientProcessId = args.ProcessId;
                return ValueTask.FromResult(Initialize(args));
            });
            RegisterNotification("initialized", CommonRpcContext.Reader.JsonElement, _ => { });
            RegisterRequest("shutdown", CommonRpcContext.Reader.JsonElement, CommonRpcContext.Writer.JsonElement, async (_, _) =>
            {
                // answers once the requests that came before it are answered
                var earlier = _running.Values.Where(r => r.Method != "shutdown").Select(r => r.Task).ToArray();
                await Task.WhenAll(earlier.Select(t => t.ContinueWith(_ => { })));
                return JsonDocument.Parse("null").RootElement;
            });
            RegisterNotification("exit", CommonRpcContext.Reader.JsonElement, _ => Dispose());
            RegisterNotification("$/cancelRequest", CommonRpcContext.Reader.CancelParams, args =>
            {
                if (_running.TryGetValue(args.Id.ToString(), out var running)) running.Cancellation.Cancel();
            });
        }

        /// <summary>Registers a request handler; its result is written with <paramref name="writer"/>.</summary>
        public void RegisterRequest<TParams, TResult>(string method, JsonTypeInfo<TParams> reader, JsonTypeInfo<TResult> writer, Func<TParams, CancellationToken, ValueTask<TResult>> handler)
        {
            _methods[method] = async (request, cancellation) =>
            {
                var id = request.Id!.Value;
                try
                {
                    var args = request.Params.ValueKind == JsonValueKind.Undefined ? default! : request.Params.Deserialize(reader)!;
                    var result = await handler(args, cancellation);
                    MessageWriter.WriteResult(id, result, writer);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    MessageWriter.WriteError(id, -32800, "Request cancelled");
                }
                catch (Exception e)
                {
                    MessageWriter.WriteError(id, -32603, e.Message);
                }
                finally
                {
                    _running.TryRemove(id.ToString(), out _);
                }
            };
        }

        public void RegisterNotification<TParams>(string method, JsonTypeInfo<TParams> reader, Action<TParams> handler)
        {
            _methods[method] = (request, _) =>
            {
                handler(request.Params.ValueKind == JsonValueKind.Undefined ? default! : request.Params.Deserialize(reader)!);
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Runs the handler of the request up to its first wait, so requests start in the order they
        /// came; a request for an unknown method gets "method not found".
        /// </summary>
        public void ProcessRequest(RpcRequest request)
        {
            if (!_methods.TryGetValue(request.Method, out var method))
            {
                if (request.Id is JsonElement unknown) MessageWriter.WriteError(unknown, -32601, $"Method not found: {request.Method}");
                return;
            }
            if (request.Id is not JsonElement id)
            {
                try
                {
                    method(request, default);
                }
                catch (Exception e)
                {
                    MessageWriter.WriteMessage($"{request.Method} failed: {e.Message}", MessageType.Error);
                }
                return;
            }
            // the entry is stored before the handler starts, so the handler's own removal follows it
            var cancellation = new CancellationTokenSource();
            var start = new TaskCompletionSource();
            var task = start.Task.ContinueWith(_ => method(request, cancellation.Token), TaskContinuationOptions.ExecuteSynchronously).Unwrap();
            _running[id.ToString()] = (cancellation, task, request.Method);
            start.SetResult();
        }

        public virtual void Dispose()
        {
            IsDisposed = true;
            RequestReader.Dispose();
        }
    }
}

namespace Renvilia.LanguageServer.IPC
{
    /// <summary>What another process of the editor calls on this server through a named pipe.</summary>
    public interface IIntelliPHPServer
    {
        /// <summary>The first suggestion's text at an offset of an open document, or null.</summary>
        string? Predict(string uri, int position);

        /// <summary>A one-sentence summary of the given code, or null.</summary>
        string? ComposeSummary(string code, string language);
    }

    /// <summary>What the server may call back on the connected process.</summary>
    public interface IIntelliPHPClient
    {
    }
}
