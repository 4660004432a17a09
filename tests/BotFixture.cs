using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using Bot = Program.Program;

namespace Tests
{
    //Starts the stand-ins on a copy of their data that the tests edit, with fresh databases; the bot starts on demand
    public class BotFixture : IDisposable
    {
        public const ulong Guild = 100000000000000001, Role = 100000000000000002, BotUser = 100000000000000100;
        public const ulong WarChannel = 100000000000000011, DashboardChannel = 100000000000000012, TargetChannel = 100000000000000013, RespawnChannel = 100000000000000014, AlertChannel = 100000000000000015;
        public const ulong Alice = 100000000000000101, Bob = 100000000000000102;

        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/") };
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console;
        /// <summary>
        /// Output locks this same synchronized wrapper while it reads the buffer.
        /// </summary>
        readonly string dataFile;
        readonly WebApplication stub;
        Task bot;

        public BotFixture()
        {
            //The bot's loops hold thread-pool threads for good
            ThreadPool.SetMinThreads(32, 32);
            // Each fixture gets its own temporary folder, so the tests' edits to data.json never
            // touch the copy beside the test binaries.
            string folder = Directory.CreateTempSubdirectory("gl-bot-tests").FullName;
            dataFile = Path.Combine(folder, "data.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), dataFile);
            stub = Stubs.StubServer.Create(new[] { $"--DataFile={dataFile}", $"--AttachmentsFolder={Path.Combine(folder, "attachments")}" });
            stub.StartAsync().Wait();
            // Every .db file in the working directory is deleted before CreateDatabases, so each
            // run starts from empty databases. Deleting them afterwards would remove the freshly
            // created ones.
            foreach (string db in Directory.GetFiles(".", "*.db"))
            {
                File.Delete(db);
            }
            Bot.SQL.CreateDatabases();
            console = TextWriter.Synchronized(output);
            Console.SetOut(console);
        }

        public void Dispose() => stub.StopAsync().Wait();

        //What the program printed
        public string Output()
        {
            // The lock keeps a reader from taking the buffer halfway through a write made through
            // the wrapper.
            lock (console)
            {
                return output.ToString();
            }
        }

        public async Task StartBot()
        {
            // The ??= starts MainAsync only once per fixture. Later calls only wait until the
            // static client reports the test guild as connected.
            bot ??= Task.Run(() => new Bot().MainAsync());
            await WaitFor(() => Task.FromResult(Bot.bot?.GetGuild(Guild)?.IsConnected == true), "the bot's guild");
        }

        public static async Task WaitFor(Func<Task<bool>> condition, string what, int seconds = 40)
        {
            // The condition is checked before the deadline, so it always gets at least one try.
            // With the default 40 seconds and 250 ms between tries, that is about 160 polls.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!await condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException($"Waited {seconds}s for {what}");
                }
                await Task.Delay(250);
            }
        }

        public async Task<JsonArray> Messages(ulong channel) =>
            JsonNode.Parse(await Http.GetStringAsync($"control/channels/{channel}/messages")).AsArray();

        //A message by its id, null once deleted
        public async Task<JsonNode> Message(ulong channel, object id) =>
            (await Messages(channel)).SingleOrDefault(m => (string)m["id"] == id.ToString());

        /// <summary>
        /// The state of the first activity in the last presence update the bot sent. This is null
        /// when no presence has been sent, because the control route then returns an empty object.
        /// </summary>
        public async Task<string> Status() =>
            (string)JsonNode.Parse(await Http.GetStringAsync("control/presence"))["activities"]?[0]?["state"];

        public async Task<JsonNode> WaitForMessage(ulong channel, Func<JsonNode, bool> match, string what) 
        {
            JsonNode found = null;
            // found is set inside the lambda, so the message returned is the one matched on the
            // successful poll.
            await WaitFor(async () => (found = (await Messages(channel)).FirstOrDefault(match)) != null, what);
            return found;
        }

        public async Task React(ulong channel, JsonNode message, string emoji, ulong user)
        {
            HttpResponseMessage response = await Http.PostAsync($"control/channels/{channel}/messages/{message["id"]}/reactions/{Uri.EscapeDataString(emoji)}/{user}", null);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// This expects the control routes' shape, with one emoji and user_id pair per reaction. It
        /// does not read Discord's counted form, so it only suits messages from Messages or
        /// WaitForMessage.
        /// </summary>
        public static List<(string Emoji, ulong User)> Reactions(JsonNode message) =>
            message["reactions"].AsArray().Select(r => ((string)r["emoji"], ulong.Parse((string)r["user_id"]))).ToList();

        //The stand-ins' data; a new file replaces the old at once, so no request reads half of it
        public string Data
        {
            get => File.ReadAllText(dataFile);
            set
            {
                File.WriteAllText(dataFile + ".new", value);
                File.Move(dataFile + ".new", dataFile, true);
            }
        }

        /// <summary>
        /// The read, edit and write are not one step. Two editors at once can lose one of the
        /// edits.
        /// </summary>
        public void EditData(Action<JsonNode> edit)
        {
            JsonNode data = JsonNode.Parse(Data);
            edit(data);
            Data = data.ToJsonString();
        }

        /// <summary>
        /// First throws when no alliance has that id.
        /// </summary>
        public static JsonNode Alliance(JsonNode data, string id) => data["Alliances"].AsArray().First(a => (string)a["Id"] == id);

        public static object Query(string database, string request)
        {
            using SQLiteConnection connection = new SQLiteConnection($"Data Source={database};");
            connection.Open();
            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = request;
            // ExecuteScalar gives the first column of the first row, or null when there is no row.
            return command.ExecuteScalar();
        }
    }

    //Runs a class's tests in the order of their Step
    [AttributeUsage(AttributeTargets.Method)]
    public class StepAttribute : Attribute
    {
        /// <summary>
        /// The constructor keeps no value. StepOrderer reads the order from the attribute's
        /// constructor arguments in the test metadata instead.
        /// </summary>
        public StepAttribute(int order) { }
    }

    public class StepOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// Single throws when a test method has no Step or more than one. For example, methods
        /// marked Step(2) and Step(1) run as Step(1) and then Step(2).
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(test => test.TestMethod.Method.GetCustomAttributes(typeof(StepAttribute)).Single().GetConstructorArguments().Cast<int>().Single());
    }
}
