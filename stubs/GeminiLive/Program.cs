// Stand-in for the Gemini Live API that the app's geminiLive module (src/wwwroot/js/geminiLive.js) reaches over a
// WebSocket at the preference "Gemini_Live_Endpoint". The model itself is not rebuilt. The server refuses a session
// without a key, as the real service does, and takes a setup that names a model. It answers each text turn with a
// transcript: the quoted sentence the turn asks to be said, or else the turn itself. It sends the newest open session
// the tool calls it is given (POST /control/tool-calls {name, args, id?}; the reply carries the app's tool response),
// but only the ones that session declared, and it speaks the message of each tool response. Sessions, their text turns
// and tool responses are kept in memory (GET /control/sessions). Microphone audio is only counted; no audio is sent.
// Start: dotnet run --project stubs/GeminiLive -- --urls http://127.0.0.1:5291
// The app then needs Gemini_Live_Endpoint = ws://127.0.0.1:5291/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GeminiLive;

public static class GeminiLiveApp
{
    public const string SessionPath = "/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent";

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var sessions = new ConcurrentDictionary<int, Session>();
        var lastId = 0;
        app.UseWebSockets();

        app.Map(SessionPath, async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            if (string.IsNullOrWhiteSpace(ctx.Request.Query["key"]))
            {
                await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "API key not valid. Please pass a valid API key.", default);
                return;
            }
            var setup = (await ReceiveAsync(ws))?["setup"];
            var model = setup?["model"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(model))
            {
                await ws.CloseAsync(WebSocketCloseStatus.InvalidPayloadData, "The first message must be a setup with a model.", default);
                return;
            }
            var tools = setup!["tools"]?.AsArray().SelectMany(t => t?["functionDeclarations"]?.AsArray() ?? [])
                .Select(f => f?["name"]?.GetValue<string>()).OfType<string>().ToHashSet() ?? [];
            var session = new Session(Interlocked.Increment(ref lastId), model, tools, ws);
            sessions[session.Id] = session;
            await session.SendAsync(new { setupComplete = new { } });
            try
            {
                while (await ReceiveAsync(ws) is { } message)
                {
                    if (message["clientContent"] is { } content)
                    {
                        var text = string.Join(" ", content["turns"]?.AsArray().SelectMany(t => t?["parts"]?.AsArray() ?? [])
                            .Select(p => p?["text"]?.GetValue<string>()).OfType<string>() ?? []);
                        session.Texts.Enqueue(text);
                        if (content["turnComplete"]?.GetValue<bool>() == true)
                            await session.SpeakAsync(Regex.Match(text, "\"(.+)\"\\s*$") is { Success: true } quoted ? quoted.Groups[1].Value : text);
                    }
                    else if (message["toolResponse"]?["functionResponses"] is JsonArray responses)
                    {
                        foreach (var response in responses)
                        {
                            session.ToolResponses.Enqueue(response!.DeepClone());
                            if (session.Waiting.TryRemove(response["id"]?.GetValue<string>() ?? "", out var waiting))
                                waiting.TrySetResult(response.DeepClone());
                            if (response["response"]?["message"]?.GetValue<string>() is { Length: > 0 } said)
                                await session.SpeakAsync(said);
                        }
                    }
                    else if (message["realtimeInput"] is not null)
                        Interlocked.Increment(ref session.AudioChunks);
                }
            }
            finally { session.Open = false; }
        });

        app.MapPost("/control/tool-calls", async (ToolCall call) =>
        {
            var session = sessions.Values.Where(s => s.Open).MaxBy(s => s.Id);
            if (session is null)
                return Results.Conflict(new { error = "No session is open." });
            if (!session.Tools.Contains(call.Name))
                return Results.BadRequest(new { error = $"The session did not declare {call.Name}." });
            var id = call.Id ?? "call-" + Guid.NewGuid().ToString("N")[..12];
            var waiting = session.Waiting[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            await session.SendAsync(new { toolCall = new { functionCalls = new[] { new { id, name = call.Name, args = call.Args ?? new JsonObject() } } } });
            if (await Task.WhenAny(waiting.Task, Task.Delay(TimeSpan.FromSeconds(15))) != waiting.Task)
                return Results.Json(new { error = "The app gave no tool response." }, statusCode: 504);
            return Results.Ok(new { id, session = session.Id, response = (await waiting.Task)["response"] });
        });

        app.MapGet("/control/sessions", () => sessions.Values.OrderBy(s => s.Id).Select(s => new
        {
            s.Id, s.Model, s.Open, texts = s.Texts.ToArray(), toolResponses = s.ToolResponses.ToArray(), audioChunks = s.AudioChunks
        }));

        return app;
    }

    /// <summary>The next whole message (text or binary frames) as JSON; null once the client closes.</summary>
    static async Task<JsonNode?> ReceiveAsync(WebSocket ws)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result;
            try { result = await ws.ReceiveAsync(buffer, default); }
            catch (WebSocketException) { return null; }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return JsonNode.Parse(message.ToArray());
        }
    }

    public sealed record ToolCall(string Name, JsonObject? Args, string? Id);

    sealed class Session(int id, string model, HashSet<string> tools, WebSocket ws)
    {
        readonly SemaphoreSlim _send = new(1, 1);
        public int Id { get; } = id;
        public string Model { get; } = model;
        public HashSet<string> Tools { get; } = tools;
        public bool Open { get; set; } = true;
        public ConcurrentQueue<string> Texts { get; } = new();
        public ConcurrentQueue<JsonNode> ToolResponses { get; } = new();
        public ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> Waiting { get; } = new();
        public int AudioChunks;

        public async Task SendAsync(object message)
        {
            await _send.WaitAsync();
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
            }
            finally { _send.Release(); }
        }

        /// <summary>A model turn as the live API streams it: the transcript, then the end of the turn.</summary>
        public async Task SpeakAsync(string text)
        {
            await SendAsync(new { serverContent = new { outputTranscription = new { text } } });
            await SendAsync(new { serverContent = new { turnComplete = true } });
        }
    }
}
