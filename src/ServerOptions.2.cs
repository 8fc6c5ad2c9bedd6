/*
 * Turns command-line arguments into server settings, starting from defaults and overriding them
 * flag by flag. Flags that take a value read it through GetNextArgument, which also advances the
 * loop index. An unknown flag, a missing value or an invalid boolean prints a message and ends the
 * process with exit code -1 instead of returning.
 */
using System;
using System.Diagnostics;

namespace Renvilia.IntelliPHP.LanguageServer
{
    internal class ServerOptions
    {
        /// <summary>
        /// Path for the model.
        /// </summary>
        public string ModelPath { get; set; } = null;

        /// <summary>
        /// Write-only: the value is stored in _isDebug and no getter is exposed here.
        /// </summary>
        public bool IsDebug
        {
            set => _isDebug = value; // _isDebug may be set externally
        }
        bool _isDebug = false;

        /// <summary>
        /// If true, snippets are included in the latest completion.
        /// </summary>
        public bool Snippets { get; set; } = true;

        public static ServerOptions ParseFromArguments(string[] args)
        {
            // set default values:
            var opt = new ServerOptions();

            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                switch (arg)
                {
                    case "--debug":
                    case "-d":
                        opt.IsDebug = true;
                        break;
                    case "--attach":
                        Debugger.Launch();
                        break;
                    case "--modelPath":
                        // Example: for --modelPath m.bin -d, GetNextArgument returns args[1] and
                        // moves i to 1, so the loop's increment lands on -d at index 2 and never
                        // treats m.bin as a flag.
                        opt.ModelPath = GetNextArgument("--modelPath", args, ref i);
                        break;
                    case "--snippets":
                        var snippets = GetNextArgument("--snippets", args, ref i);
                        // bool.TryParse accepts true or false in any letter case; anything else,
                        // such as yes or 1, ends the process.
                        if (bool.TryParse(snippets, out var snippetsValue))
                            opt.Snippets = snippetsValue;
                        else
                        {
                            Console.WriteLine("Invalid value for '--snippets': " + snippets + ". Use 'true' or 'false'.");
                            Environment.Exit(-1);
                        }
                        break;
                    default:
                        Console.WriteLine("Unknown argument '" + arg + "'.");
                        Environment.Exit(-1);
                        break;
                }
            }

            // done
            return opt;
        }

        static string GetNextArgument(string name, string[] args, ref int i)
        {
            if (i + 1 < args.Length)
            {
                return args[++i];
            }
            else
            {
                Console.WriteLine("Missing value for '" + name + "'.");
                Environment.Exit(-1);
                // Never reached once Environment.Exit runs, but the compiler still requires a
                // return value.
                return null;
            }
        }
    }
}
