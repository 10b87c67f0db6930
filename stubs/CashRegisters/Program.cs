// Stand-in for the fiscal cash registers the app drives through its Yazarkasa POS settings (IP address of the brand):
// a Hugin register on PC-Link (HTTPS REST under /v1, HuginDevice), a PAVO terminal's local REST service (POST /{Operation},
// PavoDevice) and a ProPay terminal (one JSON message each way over a WebSocket, ProPayDevice). Each keeps its documents in
// memory, checks the lines against the totals and gives receipt numbers from its own counters. The certificate is a
// self-signed one made at start, as the devices' own are on the shop's network.
// Start: dotnet run --project stubs/CashRegisters -- --hugin https://127.0.0.1:4443 --pavo https://127.0.0.1:4567 --propay https://127.0.0.1:3001
// Each device answers only on its own address; one left out is not served. The app fixes PAVO's port (4567 HTTPS,
// 4568 HTTP), so a second PAVO runs on another loopback address. Tests set HuginDevice.PaperOut / DeclineNextCard and
// PavoDevice.DeclineNextCard on the running instance (app.Services) to get the paper-out and decline answers.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CashRegisters;

public static class CashRegistersApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var devices = new[] { "hugin", "pavo", "propay" }
            .Where(name => !string.IsNullOrWhiteSpace(builder.Configuration[name]))
            .ToDictionary(name => name, name => new Uri(builder.Configuration[name]!));
        var certificate = SelfSignedCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var uri in devices.Values)
                kestrel.Listen(IPAddress.Parse(uri.Host), uri.Port, listen =>
                {
                    if (uri.Scheme is "https" or "wss") listen.UseHttps(certificate);
                });
        });
        builder.Services.AddSingleton<HuginDevice>().AddSingleton<PavoDevice>().AddSingleton<ProPayDevice>();

        var app = builder.Build();
        app.UseWebSockets();
        foreach (var (name, uri) in devices)
        {
            var device = app.MapGroup("").RequireHost($"{uri.Host}:{uri.Port}");
            if (name == "hugin") app.Services.GetRequiredService<HuginDevice>().Map(device);
            else if (name == "pavo") app.Services.GetRequiredService<PavoDevice>().Map(device);
            else app.Services.GetRequiredService<ProPayDevice>().Map(device);
        }
        return app;
    }

    static X509Certificate2 SelfSignedCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=Yazarkasa", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>Wire helpers shared by the devices: property names as written, no nulls, amounts in invariant culture.</summary>
static class Wire
{
    public static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static IResult Answer(object body, int status = 200) => Results.Json(body, Json, statusCode: status);

    /// <summary>An amount sent as a string ("12.50") or a number; anything else is 0.</summary>
    public static decimal Dec(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue(out decimal d) => d,
        JsonValue v when v.TryGetValue(out string? s) && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) => d,
        _ => 0m,
    };

    public static string Amt(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
}
