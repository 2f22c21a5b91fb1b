// Stand-in for the ZalroRen server that Norsavio reaches under MkConfig.AuthBaseUrl (NORSAVIO_AUTH_URL):
// the feedback intake (Feedback.cs) and the AI endpoints. Local only:
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--store <folder for messages>]
//   NORSAVIO_AUTH_URL=http://127.0.0.1:5080 dotnet run --project src
using Norsavio.Server;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
app.MapFeedback(app.Configuration["store"] ?? Path.Combine(Path.GetTempPath(), "norsavio-server", "feedback"));
app.MapAi();
app.Run();
