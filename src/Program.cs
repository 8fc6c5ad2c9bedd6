/*
 * Starts the language server on the process's standard input and output and runs its request loop
 * until the loop ends. Cancellation and end of the input stream count as normal exits; any other
 * exception is sent to the client as a log message with its stack trace and then rethrown.
 */
using Renvilia.IntelliPHP.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.IntelliPHP.LanguageServer;

public class Program
{
    public static async Task Main(string[] args)
    {
        var options = ServerOptions.ParseFromArguments(args);
        var messageWriter = new MessageStreamWriter(Console.OpenStandardOutput());
        var messageReader = new MessageStreamReader(Console.OpenStandardInput(), messageWriter);

        // Model is lazy loaded
        ThreadPool.SetMaxThreads(32, 16);
        try
        {
            var languageServer = new IntelliPhpLanguageServer(options, messageReader, messageWriter);
            await languageServer.RunAsync();
        }
        catch (OperationCanceledException) { }
        catch (EndOfStreamException) { }
        catch (Exception e)
        {
            messageWriter.WriteMessage("Internal Error, please report it to https://support.example/issues \n" + e.Message + "\n" + e.StackTrace, MessageType.Log);
            throw;
        }
    }
}
