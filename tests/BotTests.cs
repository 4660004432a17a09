/*
 * Runs the bot's database calls and background loops step by step, with each test reading and
 * changing the state that earlier steps left. The class fixture, the SQLite files and Program's
 * static SQL, Tasks and bot instances are shared by every step. Later steps depend on earlier
 * ones: Krull's coordinates from step 2 reappear on the dashboard and in the respawn message, and
 * the war started at step 11 ends at step 20. Steps that edit the fixture's JSON data save the
 * text first and assign it back, so the following steps see the original alliances and users.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Discord;
using Discord.WebSocket;
using ImageMagick;
using SQLite;
using TASKS;
using Xunit;
using Bot = Program.Program;
using static Tests.BotFixture;

namespace Tests
{
    //What the bot does, in the order it happens: the databases' calls, then the bot started against the stand-ins through a war
    [TestCaseOrderer("Tests.StepOrderer", "GL-Alliance-Bot.Tests")]
    public class BotTests : IClassFixture<BotFixture>
    {
        /// <summary>
        /// xUnit passes this same instance to the constructor of each step, so anything a step
        /// changes in the fixture carries over to the next step.
        /// </summary>
        readonly BotFixture fixture;
        /// <summary>
        /// Read through Program's statics, so direct calls from the tests hit the same SQL and
        /// Tasks objects that the running bot uses after step 10.
        /// </summary>
        static SQL SQL => Bot.SQL;
        static Tasks Tasks => Bot.Tasks;

        public BotTests(BotFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Allows one minute either side because the code under test reads DateTime.Now at its own
        /// moment; an expected now+48h accepts any time from 47h59 to 48h01 ahead.
        /// </summary>
        static void AssertNear(DateTime expected, DateTime actual) => Assert.InRange(actual, expected.AddMinutes(-1), expected.AddMinutes(1));

        /// <summary>
        /// Resolves the channel through the bot's gateway cache, so it works only after StartBot
        /// has run and the guild has arrived.
        /// </summary>
        static ITextChannel Channel(ulong id) => Bot.bot.GetGuild(Guild).GetTextChannel(id);

        static string Title(JsonNode message) => (string)message["embeds"][0]["title"];

        /// <summary>
        /// First throws when no field has that name, so a missing player or alliance fails the step
        /// at this point.
        /// </summary>
        static string Field(JsonNode message, string name) => (string)message["embeds"][0]["fields"].AsArray().First(f => (string)f["name"] == name)["value"];

        //Pixels of the war image's title (Victory in cyan, Defeat in red)
        async Task<(int Red, int Cyan)> TitleColours(JsonNode message)
        {
            // Downloads the first attachment of the message from its URL.
            byte[] png = await new HttpClient().GetByteArrayAsync((string)message["attachments"][0]["url"]);
            using MagickImage image = new MagickImage(png);
            // Each pixel's first three channels are read as red, green and blue.
            IPixelCollection<byte> pixels = image.GetPixels();
            int red = 0, cyan = 0;
            // Scans the fixed rectangle x 297..421 by y 30..69; a pixel that is neither strongly
            // red nor strongly cyan counts toward neither total.
            for (int x = 297; x < 422; x++)
            {
                for (int y = 30; y < 70; y++)
                {
                    byte[] p = pixels.GetValue(x, y);
                    red += p[0] > 180 && p[1] < 60 && p[2] < 60 ? 1 : 0;
                    cyan += p[0] < 60 && p[1] > 180 && p[2] > 180 ? 1 : 0;
                }
            }
            // Callers expect one count to be positive and the other zero, which tells a defeat
            // title from a victory title.
            return (red, cyan);
        }

        [Fact, Step(1)]
        public async Task TargetListsHoldAtMost25AlliancesEach()
        {
            await SQL.CreateTargetList("Farms");
            int list = await SQL.GetListId("Farms");
            for (int i = 1; i <= 25; i++)
            {
                // AddTargetToList returns false when the add goes through and true when it is
                // refused, so each of the first 25 adds returns false.
                Assert.False(await SQL.AddTargetToList(list, $"A{i}", 0, 0));
            }
            // The 26th alliance is refused because the list is already full.
            Assert.True(await SQL.AddTargetToList(list, "A26", 0, 0));
            // RemoveTargetFromList returns true only when a row was actually removed, so the
            // second removal of A1 returns false.
            Assert.True(await SQL.RemoveTargetFromList(list, "A1"));
            Assert.False(await SQL.RemoveTargetFromList(list, "A1"));
            // A2 is already on the list, so the call reports false like an accepted add, yet the
            // count stays 24 (25 added, A1 removed); a duplicate does not get a second row.
            Assert.False(await SQL.AddTargetToList(list, "A2", 0, 0));
            Assert.Equal(24, (await SQL.GetAlliancesFromList(list)).Count);

            // Deleting the list also removes its alliance rows, which the raw count on
            // targetlist.db confirms.
            await SQL.DeleteTargetList("Farms");
            Assert.Empty(await SQL.GetTargetLists());
            Assert.Equal(0L, Query("targetlist.db", "SELECT Count(*) FROM Alliances"));
        }

        [Fact, Step(2)]
        public async Task CoordinatesAreAddedOnceThenForcedOrRemoved()
        {
            // Slot 0 is the main planet and slot 2 is C2, as the tuple below shows. AddCoord
            // returns "no" when it stores a value and returns the existing value when the slot is
            // already taken, leaving that value in place.
            Assert.Equal("no", await SQL.AddCoord(21, "12:34", 0));
            Assert.Equal("12:34", await SQL.AddCoord(21, "99:99", 0));
            Assert.Equal("no", await SQL.AddCoord(21, "40:41", 2));
            // ForceEditCoord replaces a value that AddCoord would not overwrite.
            await SQL.ForceEditCoord(21, "56:78", 0);
            Assert.Equal("56:78", await SQL.GetCoords(21, 0));
            // Clears slot 2, so C2 reads empty below even though "40:41" was stored earlier.
            await SQL.RemoveCoords(21, 2);

            Objects.Coords coords = await SQL.UserCoords(21);
            Assert.Equal(("56:78", "", ""), (coords.Main, coords.C1, coords.C2));
        }

        [Fact, Step(3)]
        public async Task ShieldLasts48HoursAfterAWonWar72AfterALostOneAndExpires()
        {
            //Nomads have won 3 wars and lost 2
            Assert.False(await SQL.AddTargetToList(901, "Nomads", 2, 2));
            // The stored counts are 2 won and 2 lost, and the data shows 3 won, so a war was won
            // since: 48 hours.
            await SQL.AddShield(901, "Nomads");
            AssertNear(DateTime.Now.AddHours(48), await SQL.GetShield(901, "Nomads"));

            // Stored 3 won, 1 lost against the data's 3 and 2 means a lost war since: 72 hours.
            Assert.False(await SQL.AddTargetToList(902, "Nomads", 3, 1));
            await SQL.AddShield(902, "Nomads");
            AssertNear(DateTime.Now.AddHours(72), await SQL.GetShield(902, "Nomads"));

            //No war since: the shield ends at once and is removed when read
            await SQL.AddShield(902, "Nomads");
            // Calling AddShield again with no change in the data gives a shield that ends now, so
            // the first call stored the new counts.
            AssertNear(DateTime.Now, await SQL.GetShield(902, "Nomads"));
            // The first read returned the expired time and removed the shield, so this second read
            // finds nothing and returns MinValue.
            Assert.Equal(DateTime.MinValue, await SQL.GetShield(902, "Nomads"));
        }

        [Fact, Step(4)]
        public async Task RespawnTimeGrowsWithTheOpponentsLead()
        {
            //Main planets: Wolves 7,600 points, Raiders 11,500
            Assert.Equal(5, await Tasks.RegenTime());

            //Raiders' main planets at SB1: no longer ahead
            string saved = fixture.Data;
            // Sets the first planet of each Raiders user to HQ level 1; the bot reads this edited
            // document through the API.
            fixture.EditData(data => data["Users"].AsArray().Where(u => (string)u["AllianceId"] == "Raiders").ToList().ForEach(u => u["Planets"][0]["HQLevel"] = 1));
            // With the lead gone, the respawn time drops from 5 to 3 hours.
            Assert.Equal(3, await Tasks.RegenTime());
            fixture.Data = saved;
        }

        [Fact, Step(10)]
        public async Task StartLogsInAndSetsTheStatus()
        {
            // From here on, the bot's loops poll the data by themselves, and the steps wait on
            // what they produce.
            await fixture.StartBot();
            // WaitFor repeats the check until it holds, and the label names what was awaited.
            await WaitFor(async () => await fixture.Status() == "WOLVES > ALL", "the status");
        }

        [Fact, Step(11)]
        public async Task WarStartPostsTheWarImageAndTheDashboard()
        {
            // A stored dashboard id is taken as the sign that the war start has been fully
            // recorded.
            await WaitFor(async () => await SQL.GetDashboardId() != 0, "the war recorded");
            ulong messageId = await SQL.GetMessageId();
            JsonNode war = await fixture.Message(WarChannel, messageId);
            Assert.Equal("output.png", (string)war["attachments"][0]["filename"]);

            ulong dashboardId = await SQL.GetDashboardId();
            JsonNode dashboard = await fixture.Message(DashboardChannel, dashboardId);
            Assert.Equal("Raiders - Dashboard [1/1]", Title(dashboard));
            // 11,500 is the Raiders' main-planet total from step 4.
            Assert.StartsWith("Farmable : 11,500", (string)dashboard["embeds"][0]["description"]);
            Assert.Equal(new[] { "Krull", "Zorg", "Vex", "Morg", "Grub" }, dashboard["embeds"][0]["fields"].AsArray().Select(f => (string)f["name"]));
            // Krull's main coordinates are those forced at step 2.
            Assert.Equal("🟢 Main SB9 56:78", Field(dashboard, "Krull"));

            Assert.Equal(61000, await SQL.GetPlayerPoints(1, 21));
            Assert.True(await SQL.IsInCarto("25"));
            //A restart during the war finds it and reuses its messages
            Assert.True(await SQL.CheckWar("Raiders", Channel(WarChannel)));

            // A fresh war message mentions the alliance role and carries the rendered image.
            IUserMessage posted = await Tasks.SendWarMessage(Channel(WarChannel));
            Assert.Equal($"<@&{Role}>", posted.Content);
            Assert.Equal("output.png", posted.Attachments.Single().Filename);
        }

        [Fact, Step(12)]
        public async Task StatusShowsTheOpponentDuringTheWar()
        {
            await WaitFor(async () => await fixture.Status() == "WOLVES ⚡\uFE0F RAIDERS", "the war status");
        }

        [Fact, Step(13)]
        public async Task UpdateCheckTellsOfANewerRelease()
        {
            Assert.DoesNotContain("A new version is available", fixture.Output());
            // Adds a release with a higher tag than the running 1.0.0 to the data that the release
            // check reads.
            fixture.EditData(data => data["Releases"]["Pelrozo-VS-CSharp/Galaxy-Life-Alliance-Bot"].AsArray().Add(new JsonObject
            {
                ["tag_name"] = "1.2.0",
                ["name"] = "1.2.0",
                ["published_at"] = "2026-11-01T00:00:00Z"
            }));
            await WaitFor(() => Task.FromResult(fixture.Output().Contains("A new version is available\nThe current version is 1.0.0 while the latest version is 1.2.0")), "the update notice");

            //A failing release check stops no war check
            string saved = fixture.Data;
            // With the release entry gone the release check fails, yet the war loop must keep
            // logging its checks.
            fixture.EditData(data => data["Releases"].AsObject().Remove("Pelrozo-VS-CSharp/Galaxy-Life-Alliance-Bot"));
            // Split returns one more piece than there are occurrences, so waiting for checks + 2
            // means two new war checks were logged.
            int checks = fixture.Output().Split("We are still at war").Length;
            await WaitFor(() => Task.FromResult(fixture.Output().Split("We are still at war").Length >= checks + 2), "two more checks");
            fixture.Data = saved;
        }

        [Fact, Step(14)]
        public async Task WarProgressEditsTheImageAndAlertsOnTheOpponentsGain()
        {
            //A reconnection that raises Ready again starts no second set of loops (one alert below)
            int readies = fixture.Output().Split("\nReady\n").Length;
            // Asks the fixture's control endpoint to reconnect the gateway, which makes the client
            // raise Ready again.
            await fixture.Http.PostAsync("control/gateway/reconnect", null);
            await WaitFor(() => Task.FromResult(fixture.Output().Split("\nReady\n").Length > readies), "Ready again");

            ulong messageId = await SQL.GetMessageId();
            Func<Task<string>> image = async () => (string)(await fixture.Message(WarChannel, messageId))["attachments"][0]["id"];
            string before = await image();
            fixture.EditData(data =>
            {
                // The alliance total and its first member's total both rise by 2500, so the alert
                // names the full gain.
                Alliance(data, "Raiders")["WarPoints"] = (int)Alliance(data, "Raiders")["WarPoints"] + 2500;
                Alliance(data, "Raiders")["Members"][0]["TotalWarPoints"] = (int)Alliance(data, "Raiders")["Members"][0]["TotalWarPoints"] + 2500;
            });
            JsonNode alert = await fixture.WaitForMessage(AlertChannel, m => true, "the alert");
            // The 5⌛ is the respawn time in hours computed at step 4.
            Assert.Equal($"🚨 [<@&{Role}>] - Raiders made 2500⭐\uFE0F (5⌛\uFE0F)", (string)alert["content"]);
            await WaitFor(async () => await image() != before, "the war image edited");
            await fixture.WaitForMessage(DashboardChannel, m => ((string)m["embeds"][0]["description"]).EndsWith("Respawn Time : 5h ⌛️"), "the dashboard edited");

            //Less than alertpoints: no alert
            int checks = fixture.Output().Split("We are still at war").Length;
            // A gain of 999 stays below the alert threshold, so no second alert may follow.
            fixture.EditData(data => Alliance(data, "Raiders")["WarPoints"] = (int)Alliance(data, "Raiders")["WarPoints"] + 999);
            await WaitFor(() => Task.FromResult(fixture.Output().Split("We are still at war").Length >= checks + 2), "two more checks");
            // A single alert after both edits also shows that the reconnection started no
            // duplicate loop.
            Assert.Single(await fixture.Messages(AlertChannel));
            //The whole interval, 5 s, not its minutes component
            Assert.Contains($"next check in {TimeSpan.FromSeconds(5).TotalMinutes} minute(s)!", fixture.Output());
        }

        [Fact, Step(15)]
        public async Task RespawnIsPostedWhenTheCooldownEnds()
        {
            // A respawn time of 0 makes a downed planet come back at the next check.
            await SQL.SetRegenTime(0);
            Assert.Equal(0, await SQL.GetRegenTime());
            //A player that the API doesn't answer for a moment stops no respawn check
            Assert.True(await SQL.DownPlanet(22, 1));
            string saved = fixture.Data;
            // Removes player 22 from the data for 2.5 s so that the respawn loop meets an unknown
            // player at least once.
            fixture.EditData(data => data["Users"].AsArray().Remove(data["Users"].AsArray().First(u => (int)u["Id"] == 22)));
            await Task.Delay(2500);
            fixture.Data = saved;
            //Pike's alliance is not in the war
            Assert.False(await SQL.DownPlanet(31, 0));
            Assert.True(await SQL.DownPlanet(21, 0));

            // Respawn message text puts the coordinates before the SB level.
            JsonNode respawn = await fixture.WaitForMessage(RespawnChannel, m => (string)m["content"] == "🟢 **Krull**'s Main Planet (56:78 | SB9) is no longer destroyed!", "the respawn message");
            // Reactions reads the message's reactions as (emoji, user) pairs; the bot adds 🔒 so
            // members can reserve the planet.
            await WaitFor(async () => Reactions(await fixture.Message(RespawnChannel, respawn["id"])).Contains(("🔒", BotUser)), "the 🔒 reaction");
            Assert.False(await SQL.IsDown(21, 0));
        }

        [Fact, Step(16)]
        public async Task ReactionsReserveReleaseAndDownThePlanet()
        {
            JsonNode message = (await fixture.Messages(RespawnChannel)).First(m => ((string)m["content"]).StartsWith("🟢 **Krull**"));
            string id = (string)message["id"];
            Func<Task<JsonNode>> current = async () => await fixture.Message(RespawnChannel, id);
            // The reserved text puts the SB level before the coordinates, the reverse of the first
            // respawn message.
            string reserved = $"🟠 **Krull**'s Main Planet (SB9 | 56:78) is reserved by <@{Alice}>";

            await fixture.React(RespawnChannel, message, "🔒", Alice);
            // Reserving swaps the bot's 🔒 for 🔓 and 💥.
            await WaitFor(async () => (string)(await current())["content"] == reserved && Reactions(await current()).Contains(("💥", BotUser)), "the reservation");
            Assert.Contains(("🔓", BotUser), Reactions(await current()));
            Assert.DoesNotContain(("🔒", BotUser), Reactions(await current()));

            //Only the member who reserved can release
            await fixture.React(RespawnChannel, message, "🔓", Bob);
            // A fixed pause instead of WaitFor, because here the test expects that nothing
            // changes.
            await Task.Delay(2000);
            Assert.Equal(reserved, (string)(await current())["content"]);
            Assert.True(await SQL.IsReserved(21, 0));

            await fixture.React(RespawnChannel, message, "🔓", Alice);
            await WaitFor(async () => ((string)(await current())["content"]).StartsWith("🟢") && Reactions(await current()).Contains(("🔒", BotUser)), "the release");
            // After a release the message is rebuilt with the SB-first order, not with the
            // original respawn wording.
            Assert.Equal("🟢 **Krull**'s Main Planet (SB9 | 56:78) is no longer destroyed!", (string)(await current())["content"]);
            Assert.False(await SQL.IsReserved(21, 0));

            await fixture.React(RespawnChannel, message, "🔒", Alice);
            await WaitFor(async () => (string)(await current())["content"] == reserved, "the second reservation");
            await fixture.React(RespawnChannel, message, "💥", Alice);
            // 💥 from the member who reserved the planet posts a down message.
            await fixture.WaitForMessage(RespawnChannel, m => (string)m["content"] == $"🔴 <@{Alice}> destroyed the **Krull**' Main Planet", "the down message");
            // Message returns null once the respawn message has been deleted.
            await WaitFor(async () => await current() == null, "the respawn message deleted");
        }

        [Fact, Step(17)]
        public async Task DmReachesAMemberButNotABot()
        {
            SocketGuild guild = Bot.bot.GetGuild(Guild);
            // Dm reports its outcome as one of three strings and does not throw.
            Assert.Equal("Succes", await Tasks.Dm(guild.GetUser(Alice), "Your target is back"));
            // The fixture's control endpoint lists the direct messages that the user received.
            JsonArray dms = JsonNode.Parse(await fixture.Http.GetStringAsync($"control/dm/{Alice}/messages")).AsArray();
            Assert.Equal("Your target is back", (string)dms.Single()["content"]);
            Assert.Equal("User is bot", await Tasks.Dm(guild.GetUser(BotUser), "Hello"));
            //Bob closed his direct messages
            Assert.Equal("Impossible", await Tasks.Dm(guild.GetUser(Bob), "Your target is back"));
        }

        [Fact, Step(18)]
        public async Task WarBookkeepingCallsFollowTheWar()
        {
            await SQL.SetRegenTime(3);
            Assert.True(await SQL.DownPlanet(22, 1));
            Assert.True(await SQL.IsDown(22, 1));
            // A downed planet's cooldown is set to now plus the 3-hour respawn time; a planet that
            // is not down has no cooldown and returns MinValue.
            AssertNear(DateTime.Now.AddHours(3), await SQL.GetCooldown(22, 1));
            Assert.Equal(DateTime.MinValue, await SQL.GetCooldown(22, 0));

            //A player seen online has his main planet back
            Assert.True(await SQL.DownPlanet(22, 0));
            // PlayerOnline returns true for a war participant seen online and also clears that
            // player's downed main planet.
            Assert.True(await SQL.PlayerOnline(22));
            Assert.False(await SQL.IsDown(22, 0));
            Assert.False(await SQL.PlayerOnline(31));

            // Copies the member's new total from the data into the journal's WarPointsEnd for this
            // war.
            fixture.EditData(data => Alliance(data, "Raiders")["Members"][1]["TotalWarPoints"] = 49000);
            await SQL.UpdatePlayerWarpoints(22);
            Assert.Equal(49000L, Query("journal.db", "SELECT WarPointsEnd FROM Joueurs WHERE Id = 22"));
        }

        [Fact, Step(19)]
        public async Task TargetListShowsWarsThenShields()
        {
            await SQL.CreateTargetList("Rivals");
            int list = await SQL.GetListId("Rivals");
            // The stored 3 won and 2 lost match the data, so Nomads show 🟢 with no shield.
            await SQL.AddTargetToList(list, "Nomads", 3, 2);
            await SQL.AddTargetToList(list, "Raiders", 20, 8);

            JsonNode message = await fixture.WaitForMessage(TargetChannel, m => Title(m) == "Rivals", "the target list");
            Assert.Equal("🟢", Field(message, "Nomads"));
            Assert.Equal("🔴 ⚡️ Wolves", Field(message, "Raiders"));
            // The list's message id is stored, so later checks edit this same message; the Single
            // calls below rely on that.
            Assert.Equal(ulong.Parse((string)message["id"]), await SQL.GetTargetListMessageId(list));

            //An alliance that the API doesn't answer for a moment stops no target check
            string saved = fixture.Data;
            // Nomads disappear from the data for 6 s, so the target loop meets a missing alliance
            // at least once.
            fixture.EditData(data => data["Alliances"].AsArray().Remove(Alliance(data, "Nomads")));
            await Task.Delay(6000);
            fixture.Data = saved;

            fixture.EditData(data =>
            {
                Alliance(data, "Nomads")["InWar"] = true;
                Alliance(data, "Nomads")["OpponentAllianceId"] = "Pirates";
            });
            await WaitFor(async () => Field((await fixture.Messages(TargetChannel)).Single(), "Nomads") == "🔴 ⚡️ Pirates", "the target's war");

            fixture.EditData(data =>
            {
                Alliance(data, "Nomads")["InWar"] = false;
                Alliance(data, "Nomads")["OpponentAllianceId"] = "";
                // WarsWon going from 3 to 4 is a won war, so a 48-hour shield shows as a Discord
                // timestamp.
                Alliance(data, "Nomads")["WarsWon"] = 4;
            });
            await WaitFor(async () => Field((await fixture.Messages(TargetChannel)).Single(), "Nomads").StartsWith("🟠 <t:"), "the target's shield");
            AssertNear(DateTime.Now.AddHours(48), await SQL.GetShield(list, "Nomads"));
        }

        [Fact, Step(20)]
        public async Task WarEndPostsTheDefeat()
        {
            // Read before the war ends, because closing the war resets the stored id to 0.
            ulong messageId = await SQL.GetMessageId();
            //Krull took part in an earlier war; this one began 20 hours ago and Raiders knock Wolves out
            Query("journal.db", "INSERT INTO Joueurs(War, Id, Name, WarPointsStart, WarPointsEnd) VALUES (0, 21, 'Krull', 40000, 45000);");
            // Moves the start back 20 hours; the war's advance in hours feeds the knockout bar.
            Query("journal.db", $"UPDATE Guerre SET WarStartAt = '{DateTime.Now.AddHours(-20)}' WHERE InProgress = 'true';");
            fixture.EditData(data =>
            {
                foreach (string id in new[] { "Wolves", "Raiders" })
                {
                    Alliance(data, id)["InWar"] = false;
                    Alliance(data, id)["OpponentAllianceId"] = "";
                }
            });
            // A war end posts a separate image alongside editing the war message.
            await fixture.WaitForMessage(WarChannel, m => m["attachments"].AsArray().Any(a => (string)a["filename"] == "doggyoutput.png"), "the end of war image");
            Assert.Equal(0UL, await SQL.GetMessageId());
            // Closing the war clears every reservation.
            Assert.Equal(0L, Query("cartographie.db", "SELECT Count(*) FROM Reservation"));
            Assert.Equal(45000L, Query("journal.db", "SELECT WarPointsEnd FROM Joueurs WHERE War = 0 AND Id = 21"));

            (int red, int cyan) = await TitleColours(await fixture.Message(WarChannel, messageId));
            // Red pixels and no cyan in the edited war image's title mean a defeat.
            Assert.True(red > 0 && cyan == 0);
        }

        [Fact, Step(21)]
        public async Task RestartClosesAWarThatEndedWhileTheBotWasOff()
        {
            IUserMessage old = await Channel(WarChannel).SendMessageAsync("war");
            long wolves = (long)Query("journal.db", "SELECT AlliesEndPoints FROM Guerre WHERE WarId = 1");
            long raiders = (long)Query("journal.db", "SELECT EnemiesEndPoints FROM Guerre WHERE WarId = 1");
            // Adds a still-open war whose allied start points are 5000 below the end total, while
            // the enemy start equals its end, so Wolves gained 5000 and Raiders nothing.
            Query("journal.db", $"INSERT INTO Guerre(Enemies, InProgress, RegenTime, AlliesStartPoints, EnemiesStartPoints, AlliesEndPoints, EnemiesEndPoints, WarStartAt, WarEndsAt, MessageId, DashboardId) VALUES ('Raiders', 'true', 3, {wolves - 5000}, {raiders}, 0, 0, '{DateTime.Now.AddHours(-20)}', '{DateTime.Now}', {old.Id}, 0);");

            // On a restart, a registered war that is no longer running in the data is closed and
            // its message is edited.
            await SQL.CheckRegistredWar(Channel(WarChannel));

            Assert.Equal(0UL, await SQL.GetMessageId());
            JsonArray messages = await fixture.Messages(WarChannel);
            (int red, int cyan) = await TitleColours(await fixture.Message(WarChannel, old.Id));
            // Cyan pixels and no red in the title mean a victory.
            Assert.True(cyan > 0 && red == 0);
            // The end image is posted as the channel's latest message.
            Assert.Equal("doggyoutput.png", (string)messages.Last()["attachments"][0]["filename"]);
        }
    }
}
