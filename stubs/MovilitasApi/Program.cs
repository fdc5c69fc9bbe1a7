// Replaces the Movilitas web service (authentication and "verify single pack") for tries and tests on
// this machine. Start: dotnet run --project stubs/MovilitasApi -- --urls http://127.0.0.1:PORT
// --ApiKey KEY --ApiSecret SECRET --ChannelKey CHANNEL [--PacksFile packs.csv]. Every answer is HTTP 200
// with a JSON body that says whether it succeeded.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

WebApplication app = WebApplication.CreateBuilder(args).Build();
IConfiguration config = app.Configuration;
ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
// product_code;serial_number;batch;expiry_date (yyMMdd);state, keyed by product code and serial number.
var packs = File.ReadLines(Path.Combine(AppContext.BaseDirectory, config["PacksFile"] ?? "packs.csv")).Skip(1)
    .Select(line => line.Split(';')).ToDictionary(pack => (pack[0], pack[1]));

app.MapPost("/auth", (AuthRequest request) =>
{
    if (request.api_key != config["ApiKey"] || request.api_secret != config["ApiSecret"])
    {
        return Results.Json(new { success = false, message = "Invalid API key or secret" });
    }
    string token = Guid.NewGuid().ToString("N");
    DateTime now = DateTime.Now;
    tokens[token] = now.AddMinutes(60);
    return Results.Json(new { success = true, token, currentTime = now.ToString("yyyy-MM-dd HH:mm:ss"), expiresInMinutes = 60 });
});

app.MapGet("/verify", (HttpRequest request) =>
{
    IQueryCollection query = request.Query;
    string message = null;
    string[] pack = null;
    if (!tokens.TryGetValue(request.Headers["x-access-token"].ToString(), out DateTime expiresOn) || expiresOn < DateTime.Now)
    {
        message = "Invalid or expired token";
    }
    else if (query["channel_key"] != config["ChannelKey"])
    {
        message = "Unknown channel key";
    }
    else if (!packs.TryGetValue((query["product_code"].ToString(), query["serial_number"].ToString()), out pack))
    {
        message = "Pack not found";
    }
    else if (query["batch"] != pack[2] || query["expiry_date"] != pack[3])
    {
        message = "Batch or expiry date does not match the pack";
    }
    else if (pack[4] != "ACTIVE")
    {
        message = "Pack is " + pack[4];
    }
    return Results.Json(new { success = message == null, message = message ?? "Pack verified", data = pack?[4] });
});

app.Run();

record AuthRequest(string api_key, string api_secret);
