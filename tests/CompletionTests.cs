/*
 * Tests the server's renvilia/composeCompletion request through LspClient. Start runs a server
 * with the given command-line arguments, initializes it and opens one PHP document; each test then
 * asks for completion at a zero-based line and character. The tests cover positions that get no
 * result, lines past the end, replace ranges, snippet placeholders, and the renvilia/predict and
 * renvilia/getModelInfo requests.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace IntelliPHP.Tests;

public class CompletionTests
{
    const string Uri = "file:///work/c.php";

    static LspClient Start(string text, params string[] args)
    {
        var client = new LspClient(args);
        client.Request("initialize", new { });
        client.Open(Uri, text);
        return client;
    }

    /// <summary>
    /// The three positions are the end of a comment line, inside a string literal, and the middle
    /// of "$items" after "$it". Each gives a null result with no error.
    /// </summary>
    [Theory]
    [InlineData("<?php\n// foreach (\n$a = 1;", 1, 12)]
    [InlineData("<?php\n$s = 'foreach (';\n", 1, 10)]
    [InlineData("<?php\n$items = [1, 2];\n", 1, 3)]
    public void Refused_locations_give_null(string text, int line, int character)
    {
        using var client = Start(text);
        var answer = client.Complete(Uri, line, character);
        Assert.Null(answer["error"]);
        Assert.Null(answer["result"]);
    }

    [Fact]
    public void A_line_past_the_last_completes_at_the_end_of_text()
    {
        using var client = Start("<?php\n$items = [1, 2];\nforeach (");
        Assert.StartsWith("$items as $item", (string)client.Complete(Uri, 3, 0)["result"]!["suggestions"]![0]!["text"]!);
    }

    [Fact]
    public void Selected_completion_replaces_the_typed_token()
    {
        using var client = Start("<?php\n$items = [1, 2];\nforeach ($it\n");
        // "foreach (" takes characters 0 to 8, so "$it" spans 9 to 12, which is the range checked
        // below.
        var result = client.Complete(Uri, 2, 12, "$items")["result"]!;

        Assert.StartsWith("$items as $item", (string)result["suggestions"]![0]!["text"]!);
        Assert.Equal(9, (int)result["range"]!["start"]!["character"]!);
        Assert.Equal(12, (int)result["range"]!["end"]!["character"]!);
    }

    [Fact]
    public void Unknown_literals_become_placeholders_unless_snippets_are_off()
    {
        const string text = "<?php\n$user = new User(";
        using (var client = Start(text))
        {
            var suggestion = client.Complete(Uri, 1, 22)["result"]!["suggestions"]![0]!;
            Assert.StartsWith("\"$1\"", (string)suggestion["snippet"]!);
            Assert.Equal(1, (int)suggestion["snippetsCount"]!);
        }
        // With "--snippets false", no suggestion may carry a placeholder, not just the first.
        using (var client = Start(text, "--snippets", "false"))
        {
            var suggestions = client.Complete(Uri, 1, 22)["result"]!["suggestions"]!.AsArray();
            Assert.All(suggestions, s => Assert.Equal(0, (int)s!["snippetsCount"]!));
        }
    }

    [Fact]
    public void Predict_follows_its_context_and_model_info_names_the_literals()
    {
        using var client = Start("<?php\n");
        // Sends a bare prediction request for three output tokens and returns the first sequence
        // it gets.
        JsonNode First(string context) => client.Request("renvilia/predict", new
        {
            request = new { context },
            config = new { outputSeqLength = 3, maxContextLength = 256 },
        })["result"]!["sequences"]![0]!;

        var loop = First("$items = [ 1 , 1 ] ; foreach (");
        var call = First("$user = new");
        Assert.Equal("$items as $item", string.Concat(loop["tokens"]!.AsArray().Select(t => (string)t!["text"]!)));
        Assert.NotEqual(loop.ToJsonString(), call.ToJsonString());

        var info = client.Request("renvilia/getModelInfo", null)["result"]!;
        Assert.EndsWith("top_literals.txt", (string)info["literals"]!);
        Assert.Equal(3, (int)info["normalizer"]!);
    }
}
