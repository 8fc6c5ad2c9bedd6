/*
 * Stand-in for the protocol types of Renvilia.LanguageServer: the Language Server Protocol
 * messages the server reads and writes, and the JSON contexts that read and write them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.LanguageServer.Protocol
{
    public class Position
    {
        public Position()
        {
        }

        public Position(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public int Line { get; set; }
        public int Character { get; set; }
    }

    public class Range
    {
        public Range()
        {
        }

        public Range(Position start, Position end)
        {
            Start = start;
            End = end;
        }

        /// <summary>A range on the start's line, <paramref name="length"/> characters long.</summary>
        public Range(Position start, int length)
            : this(start, new Position(start.Line, start.Character + length))
        {
        }

        public Position Start { get; set; } = new();
        public Position End { get; set; } = new();
    }

    public class TextDocumentIdentifier
    {
        public string Uri { get; set; } = string.Empty;
    }

    public class VersionedTextDocumentIdentifier : TextDocumentIdentifier
    {
        public int Version { get; set; }
    }

    public class TextDocumentItem : VersionedTextDocumentIdentifier
    {
        public string LanguageId { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    public class DidOpenTextDocumentParams
    {
        public TextDocumentItem TextDocument { get; set; } = new();
    }

    public class TextDocumentContentChangeEvent
    {
        /// <summary>The replaced range; null when <see cref="Text"/> is the whole new text.</summary>
        public Range? Range { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    public class DidChangeTextDocumentParams
    {
        public VersionedTextDocumentIdentifier TextDocument { get; set; } = new();
        public List<TextDocumentContentChangeEvent> ContentChanges { get; set; } = new();
    }

    public class DidCloseTextDocumentParams
    {
        public TextDocumentIdentifier TextDocument { get; set; } = new();
    }

    public class InitializeParams
    {
        /// <summary>
        /// Only processId and rootUri are read here. Any other initialize fields the Language
        /// Server Protocol defines, such as the client's capabilities, have no property in this
        /// stub and are skipped when read.
        /// </summary>
        public int? ProcessId { get; set; }
        public string? RootUri { get; set; }
    }

    public enum TextDocumentSyncKind
    {
        None = 0,
        Full = 1,
        Incremental = 2,
    }

    public class TextDocumentSyncOptions
    {
        public bool OpenClose { get; set; }
        public TextDocumentSyncKind Change { get; set; }
    }

    public class ServerCapabilities
    {
        /// <summary>
        /// This stub can declare only text document sync. The Language Server Protocol's server
        /// capabilities also cover features such as completion and hover, and none of them can be
        /// announced through this class.
        /// </summary>
        public TextDocumentSyncOptions? TextDocumentSync { get; set; }
    }

    public class InitializeResult
    {
        public ServerCapabilities Capabilities { get; set; } = new();
    }

    public class CancelParams
    {
        public JsonElement Id { get; set; }
    }
}

namespace Renvilia.LanguageServer.JsonRpc
{
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(InitializeParams))]
    [JsonSerializable(typeof(InitializeResult))]
    [JsonSerializable(typeof(DidOpenTextDocumentParams))]
    [JsonSerializable(typeof(DidChangeTextDocumentParams))]
    [JsonSerializable(typeof(DidCloseTextDocumentParams))]
    [JsonSerializable(typeof(CancelParams))]
    public partial class CommonRpcContext : JsonSerializerContext
    {
        public static readonly CommonRpcContext Reader = new CommonRpcContext(CreateReadOptions());

        public static readonly CommonRpcContext Writer = new CommonRpcContext(CreateWriteOptions());

        /// <summary>camelCase names, read in any letter case.</summary>
        public static JsonSerializerOptions CreateReadOptions() => new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>camelCase names; null properties are left out.</summary>
        public static JsonSerializerOptions CreateWriteOptions() => new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }
}
