/*
 * Drives whole sessions through LspClient. The first test checks that initialize reports
 * incremental sync (change kind 2), that completion works at the end of the open text, and that a
 * didChange insert is applied to the stored document. It also checks that shutdown then exit ends
 * RunAsync within five seconds. The second test starts with a model path that does not exist and
 * checks that errors come back while the server keeps answering.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace IntelliPHP.Tests;

public class SessionTests
{
    const string Uri = "file:///work/a.php";

    [Fact]
    public void Editor_session_initialize_edit_complete_shutdown()
    {
        using var client = new LspClient();
        var init = client.Request("initialize", new { processId = Environment.ProcessId });
        Assert.Equal(2, (int)init["result"]!["capabilities"]!["textDocumentSync"]!["change"]!);
        client.Notify("initialized", new { });
        client.Open(Uri, "<?php\n$items = [1, 2];\nforeach (");

        var completion = client.Complete(Uri, 2, 9)["result"]!;
        Assert.StartsWith("$items as $item", (string)completion["suggestions"]![0]!["text"]!);
        Assert.Equal(2, (int)completion["range"]!["start"]!["line"]!);

        client.Notify("textDocument/didChange", new
        {
            textDocument = new { uri = Uri, version = 2 },
            contentChanges = new[] { new { range = new { start = new { line = 2, character = 9 }, end = new { line = 2, character = 9 } }, text = "$items as $item) {\n    echo " } },
        });
        var afterEdit = client.Complete(Uri, 3, 9)["result"]!;
        Assert.StartsWith("$item;", ((string)afterEdit["suggestions"]![0]!["text"]!).TrimStart());

        Assert.Null(client.Request("shutdown", null)["error"]);
        client.Notify("exit", null);
        Assert.True(client.Running.Wait(5000));
    }

    [Fact]
    public void Unknown_method_and_failing_handler_get_errors_and_the_server_goes_on()
    {
        using var client = new LspClient("--modelPath", "/nonexistent/model");
        client.Request("initialize", new { });
        client.Open(Uri, "<?php\n$items = [1, 2];\nforeach (");

        // -32601 is JSON-RPC's "method not found" code.
        Assert.Equal(-32601, (int)client.Request("renvilia/unknown", new { })["error"]!["code"]!);
        var failed = client.Request("renvilia/getModelInfo", new { });
        Assert.Contains("nonexistent", (string)failed["error"]!["message"]!);
        // Completion also answers with an error here, yet the shutdown after it still succeeds.
        Assert.NotNull(client.Complete(Uri, 2, 9)["error"]);
        Assert.Null(client.Request("shutdown", null)["error"]);
    }
}
