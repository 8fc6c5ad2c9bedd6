using Renvilia.LanguageServer.JsonRpc;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Renvilia.IntelliPHP.LanguageServer
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var serverOptions = ServerOptions.ParseFromArguments(args);

            // The writer is created first because the reader takes it as an argument, and the
            // catch below also needs it to log failures.
            var writer = new MessageStreamWriter(Console.OpenStandardOutput());
            var reader = new MessageStreamReader(Console.OpenStandardInput(), writer);

            // a single thread can process 10000 requests in 1 minute (which is ~166/second)
            // most of the requests (besides lsp messages, diagnostics) are 100-200 ms long, so that means not more than 20/30 are happening at the same time unless
            // more people are concurrently typing in the same project - while emacs for example does not close files/code documents when the tab is closed
            // so its very easy to overflow the thread pool if one does somehow
            ThreadPool.SetMaxThreads(32, 16);

            try
            {
                // Cancellation and end of input are treated as a normal shutdown. Any other
                // exception is logged to the client and then rethrown, so the process still fails.
                var server = new IntelliPhpLanguageServer(serverOptions, reader, writer);
                await server.RunAsync();
            }
            catch (OperationCanceledException) { }
            catch (System.IO.EndOfStreamException) { } // expected (LSP keeps sending request until connection is broken on the client side)
            catch (Exception e)
            {
                writer.WriteMessage("Internal Error, please report it to https://support.example/issues \n" + e.Message + "\n" + e.StackTrace, MessageType.Log);
                throw;
            }
        }
    }
}
