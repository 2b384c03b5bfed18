// Stand-in for three servers that can't be had here, all on 127.0.0.1:
//   GET  /bank/accounts          the bank aggregator: serves the --accounts JSON file, read afresh on
//                                each request (a bank connection's Access URL is .../bank)
//   GET  /updates/latest.json    the vendor's update feed: announces --version
//   POST /license/activate       the vendor's licence server: refuses every activation (403)
// Start: dotnet run --project stubs/Prilenia.Stubs -- --urls http://127.0.0.1:5199
//        --accounts stubs/sample-accounts.json --version 9.9.0

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var accounts = builder.Configuration["accounts"] ?? "stubs/sample-accounts.json";
var version = builder.Configuration["version"] ?? "9.9.0";

app.MapGet("/bank/accounts", async () =>
    Results.Content(await File.ReadAllTextAsync(accounts), "application/json"));

app.MapGet("/updates/latest.json", (HttpRequest req) =>
{
    var self = $"{req.Scheme}://{req.Host}/updates";
    return Results.Json(new
    {
        version,
        downloadUrl = $"{self}/Prilenia-{version}.zip",
        releaseNotesUrl = $"{self}/notes-{version}.html",
    });
});

app.MapPost("/license/activate", () =>
    Results.Json(new { error = "Activation refused" }, statusCode: StatusCodes.Status403Forbidden));

app.Run();
