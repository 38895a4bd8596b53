// Stand-in for Entra ID sign-in and Azure Monitor's Logs Ingestion endpoint, for tests and tries on
// machines that reach neither. It hands out bearer tokens for any client secret and appends each
// uploaded entry, as one JSON line, to the file given as its first argument.
// Usage: LogAnalytics <entries file> --urls https://localhost:8443 (certificate: Kestrel settings)
using System.Text.Json;

var entriesFile = args[0];
var app = WebApplication.Create(args);

app.MapPost("/{tenant}/oauth2/v2.0/token", () =>
    Results.Json(new { token_type = "Bearer", expires_in = 3600, access_token = Guid.NewGuid().ToString("N") }));

app.MapPost("/dataCollectionRules/{ruleId}/streams/{streamName}", async (HttpRequest request) =>
{
    if (!request.Headers.Authorization.ToString().StartsWith("Bearer "))
    {
        return Results.Unauthorized();
    }
    using var entries = await JsonDocument.ParseAsync(request.Body);
    var lines = string.Concat(entries.RootElement.EnumerateArray().Select(e => e.GetRawText() + "\n"));
    lock (entriesFile)
    {
        File.AppendAllText(entriesFile, lines);
    }
    return Results.NoContent();
});

app.Run();
