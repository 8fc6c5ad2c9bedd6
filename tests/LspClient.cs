/*
 * Runs an IntelliPhpLanguageServer inside the test process, joined to it by two anonymous pipes,
 * and exchanges Content-Length framed JSON-RPC with it. The constructor gives the client ends of
 * the pipes to the server's reader and writer and starts RunAsync on the thread pool. Send frames
 * a message onto _toServer. Read takes the header lines and body from _fromServer. Request sends a
 * numbered call and then blocks, reading messages until one carries that id.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renvilia.IntelliPHP.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;

namespace IntelliPHP.Tests;

/// <summary>Runs the server as Program joins it, on in-process pipes, and speaks framed JSON-RPC to it.</summary>
sealed class LspClient : IDisposable
{
    readonly AnonymousPipeServerStream _toServer = new(PipeDirection.Out);
    readonly AnonymousPipeServerStream _fromServer = new(PipeDirection.In);
    readonly List<JsonObject> _received = new();
    int _id;

    public LspClient(params string[] args)
    {
        var writer = new MessageStreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, _fromServer.ClientSafePipeHandle));
        var reader = new MessageStreamReader(new AnonymousPipeClientStream(PipeDirection.In, _toServer.ClientSafePipeHandle), writer);
        Server = new IntelliPhpLanguageServer(ServerOptions.ParseFromArguments(args), reader, writer);
        Running = Task.Run(async () => await Server.RunAsync());
    }

    public IntelliPhpLanguageServer Server { get; }
    public Task Running { get; }

    public void Notify(string method, object? args) => Send(new JsonObject { ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(args) });

    public JsonObject Request(string method, object? args)
    {
        var id = ++_id;
        Send(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(args) });
        while (true)
        {
            var message = Read();
            // Notifications have no id and other replies have another one; both are read, kept in
            // _received and skipped.
            if (message["id"]?.GetValue<int>() == id) return message;
        }
    }

    public JsonObject Complete(string uri, int line, int character, string? selected = null) =>
        Request("renvilia/composeCompletion", new { textDocument = new { uri }, position = new { line, character }, selectedCompletion = selected });

    public void Open(string uri, string text) =>
        Notify("textDocument/didOpen", new { textDocument = new { uri, languageId = "php", version = 1, text } });

    public void Send(JsonObject message)
    {
        message["jsonrpc"] = "2.0";
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        // The header counts UTF-8 bytes, not characters, so "é" adds 2 to the length.
        _toServer.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
        _toServer.Write(body);
    }

    JsonObject Read()
    {
        int length = 0;
        for (string line; (line = ReadLine()) != "";)
        {
            // For "Content-Length: 42", Split(':')[1] is " 42", and int.Parse accepts the leading
            // space.
            length = int.Parse(line.Split(':')[1]);
        }
        var body = new byte[length];
        _fromServer.ReadExactly(body);
        var message = JsonNode.Parse(body)!.AsObject();
        _received.Add(message);
        return message;
    }

    string ReadLine()
    {
        var line = new StringBuilder();
        // Reads one byte at a time up to '\n' and drops '\r', so a "\r\n" line ending gives the
        // bare header text. The blank line ends the headers.
        for (int b; (b = _fromServer.ReadByte()) != '\n';) if (b != '\r') line.Append((char)b);
        return line.ToString();
    }

    public void Dispose()
    {
        _toServer.Dispose();
        _fromServer.Dispose();
    }
}
