/*
 * Runs a Discord bot that tracks an alliance's wars, using settings and tokens from config.yml, a
 * local SQL store, the game API wrapper and the GitHub releases API. MainAsync creates the
 * database and builds a dependency-injection host. RunAsync then wires event handlers, logs in and
 * blocks forever. Reactions on respawn-channel messages move a planet reservation through lock,
 * unlock and destroy steps. The first Ready event starts a status-rotation loop and three polling
 * loops (war status, respawns, target lists). These loops and the reaction handler share the
 * static fields below: InWar, Opponent, WarPoints, the Next* deadlines and the bot client.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using Objects;
using API;
using SQLite;
using TASKS;
using Octokit;
using Discord;
using Discord.Rest;
using Discord.WebSocket;
using Discord.Commands;
using Discord.Interactions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Interaction_Handler;
using User = Objects.User;
using Emoji = Discord.Emoji;

namespace Program
{
    public class Program
    {
        /// <summary>
        /// Static service objects used by both the reaction handler and the background loops; they
        /// are created when the class is first used, before MainAsync runs.
        /// </summary>
        public static SQL SQL = new SQL();
        public static Tasks Tasks = new Tasks();
        public static Api Api = new Api();
        static readonly HttpClient httpClient = new HttpClient();

        public static DiscordSocketClient bot;

        /// <summary>
        /// Each Next* deadline starts at startup time, so every polling loop does its first pass as
        /// soon as it begins.
        /// </summary>
        public static DateTime UpSince = DateTime.Now;
        public static DateTime NextCheck = DateTime.Now;
        public static DateTime NextDown = DateTime.Now;
        public static DateTime NextAll = DateTime.Now;
        /// <summary>
        /// War state carried between passes of the war loop. InWar and Opponent hold the values
        /// from the previous check, and WarPoints holds the opponent's point total at that check.
        /// </summary>
        public static Boolean InWar = false;
        public static String Opponent = "";
        public static Int32 WarPoints = 0;
        /// <summary>
        /// Set by the first Ready event so that later Ready events do not start the loops a second
        /// time.
        /// </summary>
        public static Boolean Started = false;

        /// <summary>
        /// Defaults only; StartTasks replaces all three with the configured intervals, in seconds,
        /// before any loop uses them.
        /// </summary>
        public static TimeSpan CheckTimer = TimeSpan.FromSeconds(60);
        public static TimeSpan CheckDown = TimeSpan.FromSeconds(10);
        public static TimeSpan CheckAll = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Loaded once when the class is first used and read through static access everywhere. The
        /// same instance is also registered in the host so handlers can resolve it.
        /// </summary>
        public static IConfigurationRoot config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddYamlFile("config.yml")
            .Build();

        public static Task Main(string[] args) => new Program().MainAsync();

        /// <summary>
        /// The database is created before the host is built, so it exists before any handler or
        /// loop queries it. The host registers the socket client, which sends REST calls to the URL
        /// in settings:discordapi. The InteractionService is built from that same client singleton,
        /// so slash commands and events share one connection.
        /// </summary>
        public async Task MainAsync()
        {
            SQL.CreateDatabases();
            using IHost host = Host.CreateDefaultBuilder()
                .ConfigureServices((_, services) => services
                    .AddSingleton(config)
                    .AddSingleton(provider => new DiscordSocketClient(new DiscordSocketConfig
                    {
                        GatewayIntents = GatewayIntents.AllUnprivileged,
                        AlwaysDownloadUsers = true,
                        RestClientProvider = url => Discord.Net.Rest.DefaultRestClientProvider.Create()(config["settings:discordapi"])
                    }))
                .AddSingleton(provider => new InteractionService(provider.GetRequiredService<DiscordSocketClient>()))
            .AddSingleton<InteractionHandler>()
                .AddSingleton(provider => new CommandService()))
                .Build();
            await RunAsync(host);
        }

        /// <summary>
        /// The service scope stays alive for the rest of the process, because the Task.Delay at the
        /// end never completes.
        /// </summary>
        public async Task RunAsync(IHost host)
        {
            using IServiceScope serviceScope = host.Services.CreateScope();
            IServiceProvider provider = serviceScope.ServiceProvider;

            var _config = provider.GetRequiredService<IConfigurationRoot>();
            var _client = provider.GetRequiredService<DiscordSocketClient>();
            var sCommands = provider.GetRequiredService<InteractionService>();
            // The interaction handler is initialised before login, so its setup is done before the
            // client connects.
            await provider.GetRequiredService<InteractionHandler>().InitializeAsync();

            _client.Log += async (msg) => { Console.WriteLine(msg.Message); };
            sCommands.Log += async (msg) => { Console.WriteLine(msg.Message); };
            // Two Ready handlers are attached. One starts the background work (OnReadyAsync), and
            // the other registers the slash commands for the configured guild.
            _client.Ready += this.OnReadyAsync;
            _client.ReactionAdded += OnReactionAdded;

            _client.Ready += async () => { 
                // The true argument tells Discord.Net to remove guild commands that are no longer
                // defined, so the guild's command list matches the loaded modules.
                await sCommands.RegisterCommandsToGuildAsync(Convert.ToUInt64(_config["settings:guildid"]), true);
            };

            await _client.LoginAsync(TokenType.Bot, _config["tokens:discord"]);
            await _client.StartAsync();
            // The reaction handler and the loops reach the client through this static field rather
            // than through dependency injection.
            bot = _client;

            // An infinite delay keeps MainAsync, and so the process, running while the event
            // handlers and loops do the work.
            await Task.Delay(-1);
        }

        /// <summary>
        /// Handles the reservation workflow on respawn-channel messages. 🔒 reserves the target. 🔓
        /// releases it, but only for the user who holds it. 💥 records the planet as destroyed.
        /// Reactions from bots, including the bot's own, and reactions in other channels are
        /// ignored.
        /// </summary>
        public async Task OnReactionAdded(Cacheable<IUserMessage, ulong> cachedMessage, Cacheable<IMessageChannel, ulong> cachedChannel, SocketReaction reaction)
        {
            // The guild and the respawn channel are looked up again from the configuration on each
            // reaction.
            SocketGuild guild = bot.GetGuild(Convert.ToUInt64(config["settings:guildid"]));
            SocketTextChannel channel = guild.GetTextChannel(Convert.ToUInt64(config["settings:respawnchannelid"]));
            SocketGuildUser guilduser = guild.GetUser(reaction.UserId);
            if (!guilduser.IsBot)
            {
                if (reaction.Channel.Id == channel.Id)
                {
                    if(reaction.Emote.ToString() == "🔒")
                    {
                        // The reservation is looked up by message and reacting user. A new one is
                        // written only if the target planet is not already reserved, so a second 🔒
                        // on a reserved planet does not replace the holder.
                        Reservation reservation = await SQL.GetReservation(reaction.MessageId, reaction.UserId);
                        if(!await SQL.IsReserved(reservation.EnemieId, reservation.Planet))
                        {
                            reservation = await SQL.Reserve(reaction.MessageId, reaction.UserId);
                        }
                        // An EnemieId of 0 means no target was found for this message, and the
                        // reaction is then ignored.
                        if(reservation.EnemieId != 0)
                        {
                            User enemie = await Api.GetUserWithId(reservation.EnemieId);
                            IUserMessage tmessage = (IUserMessage)await guild.GetTextChannel(reaction.Channel.Id).GetMessageAsync(reaction.MessageId);
                            // Planet index 0 is the main planet; any other index is shown as a
                            // colony number. For example, Planet 2 is rendered as "Colony n°2".
                            Planet planet = enemie.Planets[reservation.Planet].ToObject<Planet>();
                            String coords = await SQL.GetCoords(reservation.EnemieId, reservation.Planet);
                            // The message text is rewritten only when the returned reservation's
                            // IsReserved flag is false. Either way, the reactions are swapped
                            // below.
                            if (!reservation.IsReserved)
                            {
                                // When no coordinates are stored, GetCoords returns an empty
                                // string, and the text leaves out the " | coords" part. For
                                // example, "SB5 | 123:45" becomes just "SB5".
                                if (coords != "")
                                {
                                    if (reservation.Planet == 0)
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟠 **{enemie.Name}**'s Main Planet (SB{planet.HQLevel} | {coords}) is reserved by {guilduser.Mention}");
                                    }
                                    else
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟠 **{enemie.Name}**'s Colony n°{reservation.Planet} (SB{planet.HQLevel} | {coords}) is reserved by {guilduser.Mention}");
                                    }
                                }
                                else
                                {
                                    if (reservation.Planet == 0)
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟠 **{enemie.Name}**'s Main Planet (SB{planet.HQLevel}) is reserved by {guilduser.Mention}");
                                    }
                                    else
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟠 **{enemie.Name}**'s Colony n°{reservation.Planet} (SB{planet.HQLevel}) is reserved by {guilduser.Mention}");
                                    }
                                }
                            }
                            // The 🔒 reaction is removed for both the bot and the user, and 🔓 and 💥
                            // are added. After this, the message only offers release or destroy.
                            await tmessage.RemoveReactionAsync(new Emoji("🔒"), bot.CurrentUser);
                            await tmessage.RemoveReactionAsync(new Emoji("🔒"), guilduser);
                            IEmote release = new Emoji("🔓");
                            await tmessage.AddReactionAsync(release);
                            IEmote down = new Emoji("💥");
                            await tmessage.AddReactionAsync(down);
                        }
                    }
                    if (reaction.Emote.ToString() == "🔓")
                    {
                        Reservation reservation = await SQL.GetReservation(reaction.MessageId, reaction.UserId);
                        // A release is accepted only while the planet is reserved and only from
                        // the user stored on the reservation; a 🔓 from anyone else changes
                        // nothing.
                        if (await SQL.IsReserved(reservation.EnemieId, reservation.Planet))
                        {
                            if (guilduser.Id == reservation.UserId)
                            {
                                // The reservation row is deleted before the message is rebuilt, so
                                // the planet can be reserved again at once.
                                await SQL.DeleteReservation(reaction.MessageId);
                                User enemie = await Api.GetUserWithId(reservation.EnemieId);
                                IUserMessage tmessage = (IUserMessage)await guild.GetTextChannel(reaction.Channel.Id).GetMessageAsync(reaction.MessageId);
                                Planet planet = enemie.Planets[reservation.Planet].ToObject<Planet>();
                                String coords = await SQL.GetCoords(reservation.EnemieId, reservation.Planet);
                                if (coords != "")
                                {
                                    if (reservation.Planet == 0)
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟢 **{enemie.Name}**'s Main Planet (SB{planet.HQLevel} | {coords}) is no longer destroyed!");
                                    }
                                    else
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟢 **{enemie.Name}**'s Colony n°{reservation.Planet} (SB{planet.HQLevel} | {coords}) is no longer destroyed!");
                                    }
                                }
                                else
                                {
                                    if (reservation.Planet == 0)
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟢 **{enemie.Name}**'s Main Planet (SB{planet.HQLevel}) is no longer destroyed!");
                                    }
                                    else
                                    {
                                        await tmessage.ModifyAsync(msg => msg.Content = $"🟢 **{enemie.Name}**'s Colony n°{reservation.Planet} (SB{planet.HQLevel}) is no longer destroyed!");
                                    }
                                }
                                // This reverses the lock step: the bot's 🔓 and 💥 and the user's 🔓
                                // are removed, and 🔒 is offered again.
                                await tmessage.RemoveReactionAsync(new Emoji("🔓"), bot.CurrentUser);
                                await tmessage.RemoveReactionAsync(new Emoji("💥"), bot.CurrentUser);
                                await tmessage.RemoveReactionAsync(new Emoji("🔓"), guilduser);
                                IEmote emote = new Emoji("🔒");
                                await tmessage.AddReactionAsync(emote);
                            }
                        }
                    }
                    if (reaction.Emote.ToString() == "💥")
                    {
                        Reservation reservation = await SQL.GetReservation(reaction.MessageId, reaction.UserId);
                        if (reservation.EnemieId != 0)
                        {
                            User enemie = await Api.GetUserWithId(reservation.EnemieId);
                            IUserMessage tmessage = (IUserMessage)await guild.GetTextChannel(reaction.Channel.Id).GetMessageAsync(reaction.MessageId);
                            Planet planet = enemie.Planets[reservation.Planet].ToObject<Planet>();
                            String coords = await SQL.GetCoords(reservation.EnemieId, reservation.Planet);
                            // A destroy is accepted only on a reserved planet and only from the
                            // user holding the reservation.
                            if (await SQL.IsReserved(reservation.EnemieId, reservation.Planet))
                            {
                                if (reservation.UserId == reaction.UserId)
                                {

                                    // DownPlanet returns false when no war is active. In that case
                                    // the destroy is refused and the message is kept.
                                    var isinwar = await SQL.DownPlanet(enemie.Id, reservation.Planet);

                                    if (isinwar == false)
                                    {
                                        await channel.SendMessageAsync("The war is over, impossible to validate the down");
                                    }
                                    else
                                    {
                                        if (reservation.Planet == 0)
                                        {
                                            await channel.SendMessageAsync("🔴 " + guilduser.Mention + " destroyed the **" + enemie.Name + "**' Main Planet");

                                        }
                                        else
                                        {
                                            await channel.SendMessageAsync($"🔴 {guilduser.Mention} destroyed the **{enemie.Name}**'s Colony n°{reservation.Planet}");
                                        }
                                        // A successful destroy is announced in the respawn
                                        // channel, and the reservation message is deleted.
                                        await tmessage.DeleteAsync();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every Ready event but does its work only once. It starts StartTasks without
        /// awaiting it, then starts a loop that keeps rewriting the bot's custom status.
        /// </summary>
        public async Task OnReadyAsync()
        {
            //Ready is raised again after each new gateway session: the loops start once
            if (Started)
            {
                return;
            }
            Started = true;
            StartTasks();
            Task.Run(async () => {
                TimeSpan loopTime = TimeSpan.FromSeconds(10);
                DateTime next = DateTime.Now + loopTime;
                int i = 0;
                // i moves between 0 and 1 and never reaches 2, so the loop runs for the life of
                // the process.
                while (i < 2)
                {
                    if (i == 0)
                    {
                        // Phase 0 shows "ALLIANCE > ALL" and holds it for 10 seconds by spinning
                        // until the deadline passes.
                        await bot.SetCustomStatusAsync(config["settings:allianceid"].ToUpper() + " > ALL");
                        while (DateTime.Now < next) { }
                        i = 1;
                        next = DateTime.Now + loopTime;
                    }
                    if (i == 1)
                    {
                        // Phase 1 shows "ALLIANCE ⚡ OPPONENT" for another 10 seconds, but only
                        // during a war. Outside a war, phase 0 is set again straight away, so the
                        // "> ALL" status is reapplied every 10 seconds.
                        if (InWar)
                        {
                            await bot.SetCustomStatusAsync(config["settings:allianceid"].ToUpper() + " ⚡\uFE0F " + Opponent.ToUpper());
                            while (DateTime.Now < next) { }
                            next = DateTime.Now + loopTime;
                        }
                        i = 0;
                    }
                }
            });
        }

        /// <summary>
        /// Reads the intervals, resolves the guild's role and channels, and then starts three
        /// endless polling loops. Each loop spins and runs one pass whenever the clock reaches its
        /// own Next* deadline.
        /// </summary>
        public async Task StartTasks()
        {
            // Intervals are configured in seconds. For example, warcheckinterval: 300 gives a
            // 5-minute check, which the war log reports as 5 minute(s).
            CheckTimer = TimeSpan.FromSeconds(Convert.ToInt64(config["settings:warcheckinterval"]));
            CheckDown = TimeSpan.FromSeconds(Convert.ToInt64(config["settings:respawncheckinterval"]));
            CheckAll = TimeSpan.FromSeconds(Convert.ToInt64(config["settings:targetcheckinterval"]));

            SocketGuild guild = bot.GetGuild(Convert.ToUInt64(config["settings:guildid"]));
            IRole role = guild.GetRole(Convert.ToUInt64(config["settings:roleid"]));
            ITextChannel wchannel = guild.GetTextChannel(Convert.ToUInt64(config["settings:warchannelid"]));
            ITextChannel dchannel = guild.GetTextChannel(Convert.ToUInt64(config["settings:dashboardchannelid"]));
            ITextChannel tchannel = guild.GetTextChannel(Convert.ToUInt64(config["settings:targetchannelid"]));
            ITextChannel rchannel = guild.GetTextChannel(Convert.ToUInt64(config["settings:respawnchannelid"]));
            ITextChannel achannel = guild.GetTextChannel(Convert.ToUInt64(config["settings:alertchannelid"]));
            // Runs once, before any loop starts, against the war channel.
            await SQL.CheckRegistredWar(wchannel);
            // These hold the war announcement and the dashboard across passes of the war loop.
            // They are set when a war is detected or closed, and the "still at war" branch reuses
            // them.
            IUserMessage message = null;
            IUserMessage dashboard = null;

            var client = new GitHubClient(new ProductHeaderValue("YOUR_PRODUCT_NAME"), new Uri(config["settings:githubapi"]));

            Task.Run(async () =>
            {
                while(true)
                {
                    if (DateTime.Now >= NextCheck)
                    {
                        try
                        {
                            // The first entry of the returned release list is taken as the latest
                            // release.
                            var releases = await client.Repository.Release.GetAll("Pelrozo-VS-CSharp", "Galaxy-Life-Alliance-Bot");
                            var latest = releases[0];

                            // System.Version parses only numeric tags such as "1.4.0". A tag like
                            // "v1.4.0", or a version.txt missing from the working directory,
                            // throws and ends up in the update-check catch below.
                            var lastVersion = new Version(latest.TagName);
                            var currentVersion = new Version(File.ReadAllText("version.txt"));

                            // A negative result means the local version is older. For example,
                            // 1.2.0 compared with 1.3.0 prints the new-version notice.
                            int result = currentVersion.CompareTo(lastVersion);
                            if (result < 0)
                            {
                                Console.WriteLine(String.Format("A new version is available\nThe current version is {0} while the latest version is {1}", currentVersion, lastVersion));
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(String.Format("[{0}] The update check failed: {1}", DateTime.Now, e.Message));
                        }
                        // The war check has its own try block, so a failed update check does not
                        // skip it.
                        try
                        {
                            Console.WriteLine(String.Format("[{0}] Checking war status...", DateTime.Now));
                            Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
                            // InWar here still holds the previous pass's value. The branches cover
                            // four cases: war ended, war ongoing, war started, and still no war.
                            if (InWar)
                            {
                                InWar = alliance.InWar;
                                if (InWar == false)
                                {
                                    NextCheck = DateTime.Now + CheckTimer;
                                    Console.WriteLine(String.Format("[{0}] We are no longer at war with {1}!", DateTime.Now, Opponent));
                                    Console.WriteLine(String.Format("[{0}] Closure of the ongoing war...", DateTime.Now));
                                    // When a war ends, the final points of both sides are stored,
                                    // the announcement and dashboard are finalised, and Opponent
                                    // takes whatever opponent id the API now reports.
                                    Alliance oppoalliance = await Api.GetAlliance(Opponent);
                                    ulong messageId = await SQL.GetMessageId();
                                    ulong dashboardId = await SQL.GetDashboardId();
                                    message = (IUserMessage)await wchannel.GetMessageAsync(messageId);
                                    dashboard = (IUserMessage)await dchannel.GetMessageAsync(dashboardId);
                                    await SQL.EndWar(Opponent, alliance.WarPoints, oppoalliance.WarPoints);
                                    await Tasks.EndWarMessage(message);
                                    await Tasks.EditDashboard(dashboard);
                                    Console.WriteLine(String.Format("[{0}] The war is over!", DateTime.Now));
                                    Opponent = alliance.OpponentAllianceId;
                                }
                                else
                                {
                                    NextCheck = DateTime.Now + CheckTimer;

                                    Alliance oppoalliance = await Api.GetAlliance(Opponent);

                                    // WarPoints holds the opponent's total from the last check, so
                                    // this difference is what they scored in one interval. For
                                    // example, with alertpoints 50, a rise from 1200 to 1260 gives
                                    // 60 and sends an alert that mentions the role.
                                    int pointdiff = oppoalliance.WarPoints - WarPoints;

                                    if (pointdiff >= Convert.ToInt32(config["settings:alertpoints"]))
                                    {
                                        await achannel.SendMessageAsync($"🚨 [{role.Mention}] - {Opponent} made {pointdiff}⭐\uFE0F ({CheckTimer.TotalSeconds}⌛\uFE0F)");
                                    }

                                    // The baseline is updated every pass, so each alert measures
                                    // only the latest interval.
                                    WarPoints = oppoalliance.WarPoints;

                                    Console.WriteLine(String.Format("[{0}] We are still at war with {1}, next check in {2} minute(s)!", DateTime.Now, Opponent, CheckTimer.TotalMinutes));
                                    await Tasks.EditWarMessage(message);
                                    await Tasks.EditDashboard(dashboard);
                                }
                            }
                            else
                            {
                                InWar = alliance.InWar;
                                // Opponent is overwritten even when no war is reported.
                                Opponent = alliance.OpponentAllianceId;
                                if (InWar)
                                {
                                    NextCheck = DateTime.Now + CheckTimer;
                                    Alliance oppoalliance = await Api.GetAlliance(Opponent);
                                    Console.WriteLine(String.Format("[{0}] We are at war with {1}!", DateTime.Now, Opponent));
                                    WarPoints = oppoalliance.WarPoints;
                                    // CheckWar reports whether this opponent's war is already
                                    // recorded, for example after a restart. If it is, the stored
                                    // message ids are reused, and an id of 0 means a new message
                                    // must be sent and its id saved.
                                    Boolean exist = await SQL.CheckWar(Opponent, wchannel);
                                    if (exist == true)
                                    {
                                        ulong messageId = await SQL.GetMessageId();
                                        ulong dashboardId = await SQL.GetDashboardId();
                                        if (messageId == 0)
                                        {
                                            message = await Tasks.SendWarMessage(wchannel);
                                            await SQL.SetMessageId(message.Id);
                                        }
                                        else
                                        {
                                            message = (IUserMessage)await wchannel.GetMessageAsync(messageId);
                                            await Tasks.EditWarMessage(message);
                                        }

                                        if (dashboardId == 0)
                                        {
                                            dashboard = await Tasks.SendDashboard(dchannel);
                                            await SQL.SetDashboardId(dashboard.Id);
                                        }
                                        else
                                        {
                                            dashboard = (IUserMessage)await dchannel.GetMessageAsync(dashboardId);
                                            await Tasks.EditDashboard(dashboard);
                                        }
                                        Console.WriteLine(String.Format("[{0}] The war is recorded!", DateTime.Now));
                                    }
                                    else
                                    {
                                        Console.WriteLine(String.Format("[{0}] Recording the war...", DateTime.Now));
                                        // For a new war, both messages are sent first, so
                                        // DeclareWar can store their ids together with the
                                        // starting points of both alliances.
                                        message = await Tasks.SendWarMessage(wchannel);
                                        dashboard = await Tasks.SendDashboard(dchannel);
                                        await SQL.DeclareWar(Opponent, alliance.WarPoints, oppoalliance.WarPoints, message, dashboard);
                                        Console.WriteLine(String.Format("[{0}] The war is recorded!", DateTime.Now));
                                    }
                                }
                                else
                                {
                                    NextCheck = DateTime.Now + CheckTimer;
                                    Console.WriteLine(String.Format("[{0}] We are not at war, next check at {1}!", DateTime.Now, NextCheck));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // On any failure, the next check is still scheduled one interval
                            // later.
                            NextCheck = DateTime.Now + CheckTimer;
                            Console.WriteLine(String.Format("[{0}] The war check failed: {1}", DateTime.Now, e.Message));
                        }
                    }
                }
            });

            Task.Run(async () =>
            {
                while (true)
                {
                    // Respawn pass: the respawn channel is checked, and the deadline is set after
                    // the attempt whether it succeeded or failed.
                    if (DateTime.Now >= NextDown)
                    {
                        try
                        {
                            await SQL.CheckDown(rchannel);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(String.Format("[{0}] The respawn check failed: {1}", DateTime.Now, e.Message));
                        }
                        NextDown = DateTime.Now + CheckDown;
                    }
                }
            });

            Task.Run(async () =>
            {
                ulong messageId = 0;
                IUserMessage target = null;
                while(true)
                {
                    if (DateTime.Now >= NextAll)
                    {
                        try
                        {
                            // Each stored target list keeps one message in the target channel. A
                            // stored id of 0, or a lookup that gives null, leads to a new message
                            // being sent; otherwise the existing message is edited.
                            foreach (Objects.TargetList list in await SQL.GetTargetLists())
                            {
                                // Cleared for each list, so a message found for the previous list
                                // is never edited under another list's name.
                                target = null;
                                messageId = await SQL.GetTargetListMessageId(list.Id);
                                if(messageId != 0)
                                {
                                    target = (IUserMessage)await tchannel.GetMessageAsync(messageId);
                                }
                                if (target == null)
                                {
                                    await Tasks.SendTargetListMessage(tchannel, list.Name);
                                }
                                else
                                {
                                    await Tasks.EditTargetListMessage(target, list.Name);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(String.Format("[{0}] The target lists check failed: {1}", DateTime.Now, e.Message));
                        }
                        // The next pass is scheduled one interval after this pass finishes, even
                        // if it failed partway through the lists.
                        NextAll = DateTime.Now + CheckAll;
                    }
                }
            });

        }
    }

}
