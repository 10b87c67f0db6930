// Stand-in for the remote device hub (the server that commands POS devices): a plain SignalR hub on /hubs/device that
// admits one bearer token, sends the Execute requests given to it to the connected device and records its Complete answers.
// Start: dotnet run -- --urls http://127.0.0.1:5290 --token SECRET [--requests requests.json]
// requests.json is a JSON array of {"method","path","query","body","idempotencyKey"}, sent in order once the device
// connects; each answer is printed as "METHOD PATH -> STATUS BODY".
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace DeviceHub;

/// <summary>One command for the device: the wire shape of the app's DeviceRequest.</summary>
public sealed record Command(string Method, string Path, string? Query = null, string? Body = null, string? IdempotencyKey = null)
{
    public Guid CorrelationId { get; init; } = Guid.NewGuid();
}

/// <summary>The device's Complete call: the wire shape of the app's DeviceResponse.</summary>
public sealed record Answer(Guid CorrelationId, int StatusCode, string Body);

/// <summary>The hub's state: the admitted token, the connected device, refused attempts and the answers.</summary>
public sealed class DeviceLink(IHubContext<DeviceHubEndpoint> hub)
{
    readonly ConcurrentDictionary<Guid, TaskCompletionSource<Answer>> _pending = new();
    TaskCompletionSource<HubCallerContext> _device = new(TaskCreationOptions.RunContinuationsAsynchronously);
    string _token = "";

    /// <summary>The admitted token; a new one cuts the connected device off (as a lost network would), so it has to come back with it.</summary>
    public string Token
    {
        get => _token;
        set { _token = value; if (_device.Task.IsCompleted) _device.Task.Result.GetHttpContext()?.Abort(); }
    }
    public int Refused;
    public ConcurrentQueue<Answer> Answers { get; } = new();
    public bool IsConnected => _device.Task.IsCompleted;

    /// <summary>Sends the command to the connected device (waiting for one) and returns its answer.</summary>
    public async Task<Answer> SendAsync(Command command)
    {
        var answer = _pending[command.CorrelationId] = new(TaskCreationOptions.RunContinuationsAsynchronously);
        await hub.Clients.Client((await _device.Task).ConnectionId).SendAsync("Execute", command);
        return await answer.Task;
    }

    internal void Connected(HubCallerContext device) => _device.TrySetResult(device);

    internal void Disconnected(HubCallerContext device)
    {
        if (_device.Task.IsCompleted && _device.Task.Result.ConnectionId == device.ConnectionId) _device = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal void Complete(Answer answer)
    {
        Answers.Enqueue(answer);
        if (_pending.TryRemove(answer.CorrelationId, out var waiting)) waiting.TrySetResult(answer);
    }
}

public sealed class DeviceHubEndpoint(DeviceLink link) : Hub
{
    public override Task OnConnectedAsync() { link.Connected(Context); return Task.CompletedTask; }

    public override Task OnDisconnectedAsync(Exception? exception) { link.Disconnected(Context); return Task.CompletedTask; }

    public void Complete(Answer answer) => link.Complete(answer);
}

public static class Program
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<DeviceLink>();
        var app = builder.Build();
        var link = app.Services.GetRequiredService<DeviceLink>();
        link.Token = app.Configuration["token"] ?? "";
        // The bearer token arrives as a header (negotiate, WebSockets) or as access_token (browsers); anything else is refused.
        app.Use(async (context, next) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : context.Request.Query["access_token"].ToString();
            if (link.Token.Length > 0 && token == link.Token) { await next(); return; }
            Interlocked.Increment(ref link.Refused);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        });
        app.MapHub<DeviceHubEndpoint>("/hubs/device");
        return app;
    }

    public static async Task Main(string[] args)
    {
        var app = Create(args);
        await app.StartAsync();
        Console.WriteLine($"DeviceHub: {string.Join(" ", app.Urls)}");
        var link = app.Services.GetRequiredService<DeviceLink>();
        if (app.Configuration["requests"] is { Length: > 0 } file)
        {
            var commands = JsonSerializer.Deserialize<List<Command>>(await File.ReadAllTextAsync(file), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            foreach (var command in commands ?? [])
            {
                var answer = await link.SendAsync(command);
                Console.WriteLine($"{command.Method} {command.Path} -> {answer.StatusCode} {answer.Body}");
            }
        }
        await app.WaitForShutdownAsync();
    }
}
