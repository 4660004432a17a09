// Stand-in for the Galaxy Life API (alliances and users), its image CDN (flags and avatars, as blank images)
// and GitHub's releases API, answering from the data file.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs
{
    public static class GalaxyLife
    {
        public static void Map(WebApplication app, Func<JsonNode> data)
        {
            string blank = Path.Combine(AppContext.BaseDirectory, "blank.png");

            app.MapGet("/Alliances/get", (string name) => Answer(data()["Alliances"].AsArray().FirstOrDefault(alliance =>
                string.Equals((string)alliance["Id"], name, StringComparison.OrdinalIgnoreCase) || string.Equals((string)alliance["Name"], name, StringComparison.OrdinalIgnoreCase))));

            app.MapGet("/Users/get", (ulong id) => Answer(data()["Users"].AsArray().FirstOrDefault(user => (ulong)user["Id"] == id)));

            app.MapGet("/Users/name", (string name) => Answer(data()["Users"].AsArray().FirstOrDefault(user =>
                string.Equals((string)user["Name"], name, StringComparison.OrdinalIgnoreCase))));

            app.MapGet("/content/img/alliance_flag/AllianceLogos/{file}", (string file) =>
                Regex.IsMatch(file, @"^flag_\d+_\d+_\d+\.png$") ? Results.File(blank, "image/png") : Results.NotFound());

            //Avatars are the Avatar URLs of the data file's users
            app.MapGet("/avatars/{file}", (HttpRequest request, string file) =>
                data()["Users"].AsArray().Any(user => ((string)user["Avatar"]).EndsWith(request.Path)) ? Results.File(blank, "image/png") : Results.NotFound());

            //Octokit asks /api/v3/ of any host other than GitHub's own
            app.MapGet("/api/v3/repos/{owner}/{repo}/releases", (string owner, string repo) =>
            {
                JsonArray releases = data()["Releases"][$"{owner}/{repo}"]?.AsArray();
                if (releases == null)
                {
                    return Results.NotFound(new { message = "Not Found" });
                }
                return Results.Json(releases.OrderByDescending(release => DateTime.Parse((string)release["published_at"])));
            });
        }

        static IResult Answer(JsonNode node) => node == null ? Results.NotFound() : Results.Content(node.ToJsonString(), "application/json");
    }
}
