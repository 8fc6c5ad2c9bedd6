/*
 * Stand-in for PipeMethodCalls and PipeMethodCalls.NetJson: method calls on an interface across a
 * named pipe (System.IO.Pipes). Each message is a 4-byte little-endian length and a serialized
 * PipeMessage; a call names the method and carries each serialized argument, its answer carries the
 * serialized result or the error.
 */
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace PipeMethodCalls
{
    public interface IPipeSerializer
    {
        byte[] Serialize(object? value);
        object? Deserialize(byte[] data, Type type);
    }

    public sealed class PipeMessage
    {
        public int CallId { get; set; }
        public string? Method { get; set; }
        public byte[][] Arguments { get; set; } = [];
        public byte[]? Result { get; set; }
        public string? Error { get; set; }
    }

    static class PipeStreams
    {
        public static async Task WriteAsync(Stream pipe, IPipeSerializer serializer, PipeMessage message, CancellationToken token)
        {
            var body = serializer.Serialize(message);
            await pipe.WriteAsync(BitConverter.GetBytes(body.Length), token);
            await pipe.WriteAsync(body, token);
            await pipe.FlushAsync(token);
        }

        /// <summary>The next message, or null once the other side has closed the pipe.</summary>
        public static async Task<PipeMessage?> ReadAsync(Stream pipe, IPipeSerializer serializer, CancellationToken token)
        {
            var length = new byte[4];
            try
            {
                await pipe.ReadExactlyAsync(length, token);
                var body = new byte[BitConverter.ToInt32(length)];
                await pipe.ReadExactlyAsync(body, token);
                return (PipeMessage?)serializer.Deserialize(body, typeof(PipeMessage));
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }
    }

    /// <summary>Serves calls on <typeparamref name="THandling"/> from one client of the named pipe.</summary>
    public sealed class PipeServerWithCallback<TRequesting, THandling> : IDisposable
        where TRequesting : class
        where THandling : class
    {
        /// <summary>
        /// The TRequesting type argument is never used, so the server in this stub cannot call
        /// methods on the connected client. PipeMethodCalls' PipeServerWithCallback can invoke the
        /// client's interface as well as serve it.
        /// </summary>
        readonly IPipeSerializer _serializer;
        readonly Func<THandling> _handlerFactory;
        readonly NamedPipeServerStream _pipe;

        public PipeServerWithCallback(IPipeSerializer serializer, string pipeName, Func<THandling> handlerFactory)
        {
            _serializer = serializer;
            _handlerFactory = handlerFactory;
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        /// <summary>Waits for the client, then serves its calls in the background until it disconnects.</summary>
        public async Task WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            await _pipe.WaitForConnectionAsync(cancellationToken);
            _ = Task.Run(() => ServeAsync(cancellationToken));
        }

        async Task ServeAsync(CancellationToken token)
        {
            var handler = _handlerFactory();
            while (await PipeStreams.ReadAsync(_pipe, _serializer, token) is PipeMessage call)
            {
                var answer = new PipeMessage { CallId = call.CallId };
                try
                {
                    var method = typeof(THandling).GetMethod(call.Method!) ?? throw new MissingMethodException(typeof(THandling).Name, call.Method);
                    var parameters = method.GetParameters();
                    var args = parameters.Select((p, i) => _serializer.Deserialize(call.Arguments[i], p.ParameterType)).ToArray();
                    answer.Result = _serializer.Serialize(method.Invoke(handler, args));
                }
                catch (Exception e)
                {
                    answer.Error = (e as TargetInvocationException)?.InnerException?.Message ?? e.Message;
                }
                await PipeStreams.WriteAsync(_pipe, _serializer, answer, token);
            }
            Dispose();
        }

        public void Dispose() => _pipe.Dispose();
    }

    /// <summary>Calls methods of <typeparamref name="TRequesting"/> on the server of a named pipe.</summary>
    public sealed class PipeClient<TRequesting> : IDisposable
        where TRequesting : class
    {
        readonly IPipeSerializer _serializer;
        readonly NamedPipeClientStream _pipe;
        readonly SemaphoreSlim _lock = new(1);
        int _calls;

        public PipeClient(IPipeSerializer serializer, string pipeName)
        {
            _serializer = serializer;
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public Task ConnectAsync(CancellationToken cancellationToken = default) => _pipe.ConnectAsync(cancellationToken);

        /// <summary>Calls the method that <paramref name="call"/> names, with its arguments evaluated here.</summary>
        public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, TResult>> call, CancellationToken cancellationToken = default)
        {
            var body = (MethodCallExpression)call.Body;
            var message = new PipeMessage
            {
                CallId = Interlocked.Increment(ref _calls),
                Method = body.Method.Name,
                Arguments = body.Arguments.Select(a => _serializer.Serialize(Expression.Lambda(a).Compile().DynamicInvoke())).ToArray(),
            };
            await _lock.WaitAsync(cancellationToken);
            try
            {
                await PipeStreams.WriteAsync(_pipe, _serializer, message, cancellationToken);
                var answer = await PipeStreams.ReadAsync(_pipe, _serializer, cancellationToken) ?? throw new IOException("The pipe was closed.");
                if (answer.Error != null) throw new InvalidOperationException(answer.Error);
                return (TResult)_serializer.Deserialize(answer.Result!, typeof(TResult))!;
            }
            finally
            {
                _lock.Release();
            }
        }

        public void Dispose() => _pipe.Dispose();
    }
}

namespace PipeMethodCalls.NetJson
{
    public sealed class NetJsonPipeSerializer : IPipeSerializer
    {
        public byte[] Serialize(object? value) => JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(object));

        public object? Deserialize(byte[] data, Type type) => JsonSerializer.Deserialize(data, type);
    }
}
