// Stand-in servers for the bot's runs and tests on this machine: the Galaxy Life API, its image CDN,
// GitHub's releases API (GalaxyLife.cs) and Discord's REST API and gateway (Discord.cs), on one local port.
using System.Text.Json.Nodes;

namespace Stubs
{
    public static class StubServer
    {
        public static void Main(string[] args) => Create(args).Run();

        //Build the server: settings from appsettings.json, overridden by --Key=value
        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            WebApplication app = builder.Build();
            string dataFile = Path.GetFullPath(app.Configuration["DataFile"], AppContext.BaseDirectory);
            string attachments = Path.GetFullPath(app.Configuration["AttachmentsFolder"], AppContext.BaseDirectory);

            //The data file is read again on every request, so editing it changes what the servers answer
            Func<JsonNode> data = () => JsonNode.Parse(File.ReadAllText(dataFile));

            app.UseWebSockets();
            GalaxyLife.Map(app, data);
            new DiscordStub(data, attachments).Map(app);
            app.MapFallback((HttpRequest request) =>
            {
                Console.WriteLine($"stub: no route for {request.Method} {request.Path}{request.QueryString}");
                return Results.NotFound();
            });
            return app;
        }
    }
}
