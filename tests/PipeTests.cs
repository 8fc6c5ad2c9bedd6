/*
 * Opens a document over LSP, gets a pipe name from renvilia/createNamedPipe, and calls
 * IIntelliPHPServer over that named pipe with JSON serialization. Offset 32 is the end of
 * "<?php\n$items = [1, 2];\nforeach (" (6 + 17 + 9 characters). A document that was never opened
 * predicts null.
 */
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using Renvilia.LanguageServer.IPC;
using Xunit;

namespace IntelliPHP.Tests;

public class PipeTests
{
    [Fact]
    public async Task Named_pipe_serves_predict_and_summary()
    {
        using var client = new LspClient();
        client.Request("initialize", new { });
        client.Open("file:///work/b.php", "<?php\n$items = [1, 2];\nforeach (");
        var name = (string)client.Request("renvilia/createNamedPipe", null)["result"]!;

        using var pipe = new PipeClient<IIntelliPHPServer>(new NetJsonPipeSerializer(), name);
        await pipe.ConnectAsync();

        Assert.StartsWith("$items as $item", await pipe.InvokeAsync(s => s.Predict("file:///work/b.php", 32)));
        Assert.Null(await pipe.InvokeAsync(s => s.Predict("file:///work/closed.php", 0)));
        Assert.Equal("Returns the name", await pipe.InvokeAsync(s => s.ComposeSummary("public function getName() { }", "php")));
    }
}
