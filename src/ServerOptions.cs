/*
 * Turns command-line arguments into server settings: the model path, whether snippets are on (true
 * by default) and a debug flag, plus an option that launches a debugger. An unknown argument, an
 * option missing its value, or a --snippets value that is not a boolean prints a message and exits
 * the process with code -1.
 */
using System;
using System.Diagnostics;

namespace Renvilia.IntelliPHP.LanguageServer;
internal class ServerOptions
{
    private bool isDebug;

    public bool Snippets { get; set; } = true;
    public string ModelPath { get; set; }
    public bool IsDebug
    {
        set
        {
            isDebug = value;
        }
    }

    public static ServerOptions ParseFromArguments(string[] args)
    {
        var options = new ServerOptions();
        // Arguments are read left to right, so a repeated option keeps its last value; ModelPath
        // stays null when --modelPath is absent.
        for (int i = 0; i < args.Length; i++)
        {
            string curr = args[i];

            switch (curr)
            {
                case "--debug":
                case "-d":
                    options.IsDebug = true;
                    break;

                case "--attach":
                    Debugger.Launch();
                    break;

                case "--modelPath":
                    options.ModelPath = GetNextArgument("--modelPath", args, ref i);
                    break;

                case "--snippets":
                    var snippetsString = GetNextArgument("--snippets", args, ref i);
                    // bool.TryParse accepts true or false in any letter case, ignoring surrounding
                    // whitespace.
                    if (bool.TryParse(snippetsString, out bool snippets))
                    {
                        options.Snippets = snippets;
                    }
                    else
                    {
                        Console.WriteLine($"Invalid value for '--snippets': {snippetsString}. Use 'true' or 'false'.");
                        Environment.Exit(-1);
                    }
                    break;

                default:
                    Console.WriteLine($"Unknown argument '{curr}'.");
                    Environment.Exit(-1);
                    break;
            }
        }
        return options;
    }

    /// <summary>
    /// Advances idx past the consumed value so the loop does not read that value as an option.
    /// Example: for the arguments --modelPath m.bin, idx goes from 0 to 1 and the loop then ends.
    /// </summary>
    private static string GetNextArgument(string currentArgument, string[] args, ref int idx)
    {
        if (idx + 1 < args.Length)
        {
            return args[++idx];
        }

        Console.WriteLine($"Missing value for '{currentArgument}'.");
        Environment.Exit(-1);
        return null;
    }
}
