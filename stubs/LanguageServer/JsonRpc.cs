/*
 * Stand-in for the JSON-RPC layer of Renvilia.LanguageServer: messages framed by a
 * "Content-Length: N" header and a blank line, as in the Language Server Protocol, read from one
 * stream into a queue of requests and written to another.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Renvilia.LanguageServer.Server;

namespace Renvilia.LanguageServer.Server
{
    /// <summary>A request or, without an id, a notification.</summary>
    public sealed class RpcRequest
    {
        public RpcRequest(string method, JsonElement? id, JsonElement parameters)
        {
            Method = method;
            Id = id;
            Params = parameters;
        }

        public string Method { get; }
        public JsonElement? Id { get; }
        public JsonElement Params { get; }
    }
}

namespace Renvilia.LanguageServer.JsonRpc
{
    public enum MessageType
    {
        Error = 1,
        Warning = 2,
        Info = 3,
        Log = 4,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcMethodAttribute : Attribute
    {
        public RpcMethodAttribute(string method) => Method = method;

        public string Method { get; }
    }

    public abstract class CommonMessageWriter : IDisposable
    {
        /// <summary>Sends one JSON-RPC message body.</summary>
        protected abstract void Send(byte[] body);

        void Write(Action<Utf8JsonWriter> write)
        {
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteString("jsonrpc", "2.0");
                write(writer);
                writer.WriteEndObject();
            }
            Send(buffer.ToArray());
        }

        /// <summary>Shows or logs a message in the client (window/logMessage).</summary>
        public void WriteMessage(string message, MessageType type) => Write(w =>
        {
            w.WriteString("method", "window/logMessage");
            w.WriteStartObject("params");
            w.WriteNumber("type", (int)type);
            w.WriteString("message", message);
            w.WriteEndObject();
        });

        public void WriteResult<T>(JsonElement id, T result, JsonTypeInfo<T> typeInfo) => Write(w =>
        {
            w.WritePropertyName("id");
            id.WriteTo(w);
            w.WritePropertyName("result");
            JsonSerializer.Serialize(w, result, typeInfo);
        });

        public void WriteError(JsonElement? id, int code, string message) => Write(w =>
        {
            w.WritePropertyName("id");
            if (id is JsonElement value) value.WriteTo(w);
            else w.WriteNullValue();
            w.WriteStartObject("error");
            w.WriteNumber("code", code);
            w.WriteString("message", message);
            w.WriteEndObject();
        });

        public virtual void Dispose()
        {
        }
    }

    public sealed class MessageStreamWriter : CommonMessageWriter
    {
        readonly Stream _stream;
        readonly object _lock = new();

        public MessageStreamWriter(Stream stream) => _stream = stream;

        protected override void Send(byte[] body)
        {
            var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
            lock (_lock)
            {
                _stream.Write(header);
                _stream.Write(body);
                _stream.Flush();
            }
        }
    }

    /// <summary>A queue of incoming requests; it is disposed once its input has ended and it is empty.</summary>
    public abstract class CommonMessageReader : IDisposable
    {
        readonly ConcurrentQueue<RpcRequest> _queue = new();
        readonly SemaphoreSlim _available = new(0);
        volatile bool _completed;

        public bool IsDisposed => _completed && _queue.IsEmpty;

        protected void Enqueue(RpcRequest request)
        {
            _queue.Enqueue(request);
            _available.Release();
        }

        /// <summary>Marks the end of the input.</summary>
        protected void Complete()
        {
            _completed = true;
            _available.Release();
        }

        /// <summary>Waits up to <paramref name="timeout"/> milliseconds for a request; false when none came.</summary>
        public async Task<bool> WaitForRequestAsync(int timeout)
        {
            if (!_queue.IsEmpty) return true;
            if (_completed) return false;
            return await _available.WaitAsync(timeout) && !_queue.IsEmpty;
        }

        public bool TryGetRequest(out RpcRequest request) => _queue.TryDequeue(out request!);

        public virtual void Dispose() => _completed = true;
    }

    public sealed class MessageStreamReader : CommonMessageReader
    {
        readonly Stream _stream;
        readonly CommonMessageWriter _errors;

        /// <summary>Starts reading <paramref name="stream"/>; a message that is not JSON-RPC is answered on <paramref name="errors"/>.</summary>
        public MessageStreamReader(Stream stream, CommonMessageWriter errors)
        {
            _stream = stream;
            _errors = errors;
            _ = Task.Run(ReadAllAsync);
        }

        async Task ReadAllAsync()
        {
            try
            {
                while (await ReadBodyAsync() is byte[] body)
                {
                    try
                    {
                        var root = JsonDocument.Parse(body).RootElement;
                        JsonElement? id = root.TryGetProperty("id", out var i) ? i : null;
                        var parameters = root.TryGetProperty("params", out var p) ? p : default;
                        // Every message is read as a request here. Text that is not JSON, a
                        // message with no string "method", and a batch (a JSON array) each get a
                        // -32700 answer with a null id. JSON-RPC 2.0 keeps -32700 for text that is
                        // not JSON and uses -32600 for valid JSON that is not a request object. It
                        // also allows batches. A message with "result" or "error" and no "method"
                        // is a response there, and it gets no answer.
                        Enqueue(new RpcRequest(root.GetProperty("method").GetString()!, id, parameters));
                    }
                    catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
                    {
                        _errors.WriteError(null, -32700, "Parse error: " + e.Message);
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                Complete();
            }
        }

        /// <summary>Reads the header lines up to the blank line, then Content-Length bytes; null at the end of the stream.</summary>
        async Task<byte[]?> ReadBodyAsync()
        {
            int length = -1;
            while (true)
            {
                var line = new StringBuilder();
                var one = new byte[1];
                while (true)
                {
                    if (await _stream.ReadAsync(one) == 0) return null;
                    if (one[0] == '\n') break;
                    if (one[0] != '\r') line.Append((char)one[0]);
                }
                if (line.Length == 0) break;
                var header = line.ToString();
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    length = int.Parse(header.AsSpan(15).Trim());
                }
            }
            var body = new byte[Math.Max(length, 0)];
            await _stream.ReadExactlyAsync(body);
            return body;
        }
    }
}
