/*
 * Checks that ParseFromArguments reads --modelPath, reads --snippets without regard to case,
 * defaults snippets to on, and accepts "-d". It then runs the built Program under dotnet with bad
 * arguments and compares the printed message and the exit code.
 */
using System.Diagnostics;
using Renvilia.IntelliPHP.LanguageServer;
using Xunit;

namespace IntelliPHP.Tests;

public class ServerOptionsTests
{
    [Fact]
    public void Arguments_give_model_path_and_snippets_flag()
    {
        var options = ServerOptions.ParseFromArguments(["--modelPath", "/models/php", "--snippets", "FALSE", "-d"]);

        Assert.Equal("/models/php", options.ModelPath);
        Assert.False(options.Snippets);
        Assert.True(ServerOptions.ParseFromArguments([]).Snippets);
    }

    [Theory]
    [InlineData("--snippets maybe", "Invalid value for '--snippets': maybe. Use 'true' or 'false'.")]
    [InlineData("--modelPath", "Missing value for '--modelPath'.")]
    [InlineData("--verbose", "Unknown argument '--verbose'.")]
    public void Bad_arguments_print_a_message_and_exit_with_minus_one(string arguments, string message)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" {arguments}") { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(message, output.Trim());
        // On Unix an exit status keeps only its low 8 bits, so the -1 named by the test reads as
        // 255.
        Assert.Equal(255, process.ExitCode);
    }
}
