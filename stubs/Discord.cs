// Stand-in for Discord: the REST calls and the gateway that the bot uses, with the guild, its channels,
// roles and members taken from the data file and the messages, reactions and presence kept in memory.
// Control routes under /control let a person or a test read what the bot posted and react as a member.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs
{
    public class DiscordStub
    {
        readonly Func<JsonNode> data;
        readonly string attachments;
        readonly object gate = new object();
        readonly Dictionary<ulong, List<JsonObject>> channels = new Dictionary<ulong, List<JsonObject>>();
        readonly Dictionary<ulong, List<(string Emoji, string User)>> reactions = new Dictionary<ulong, List<(string, string)>>();
        readonly Dictionary<string, ulong> dms = new Dictionary<string, ulong>();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        WebSocket socket;
        int sequence;
        long counter;
        JsonNode presence;

        public DiscordStub(Func<JsonNode> data, string attachments)
        {
            this.data = data;
            this.attachments = attachments;
        }

        public void Map(WebApplication app)
        {
            RouteGroupBuilder api = app.MapGroup("/discord");
            api.AddEndpointFilter(async (context, next) =>
                context.HttpContext.Request.Headers.Authorization == $"Bot {Discord["Token"]}" || context.HttpContext.WebSockets.IsWebSocketRequest
                    ? await next(context) : Results.Json(new { message = "401: Unauthorized", code = 0 }, statusCode: 401));

            api.MapGet("/users/@me", () => Json(User(Discord["Bot"], true)));
            // The session start limit is fixed here and never counts down, unlike Discord, where
            // each Identify uses one.
            api.MapGet("/gateway/bot", (HttpRequest request) => Json(new JsonObject
            {
                ["url"] = $"ws://{request.Host}/discord/gateway",
                ["shards"] = 1,
                ["session_start_limit"] = new JsonObject { ["total"] = 1000, ["remaining"] = 1000, ["reset_after"] = 0, ["max_concurrency"] = 1 }
            }));
            api.MapGet("/oauth2/applications/@me", () => Json(new JsonObject
            {
                ["id"] = (string)Discord["Bot"]["Id"],
                ["name"] = (string)Discord["Bot"]["Name"],
                ["description"] = "",
                ["bot_public"] = false,
                ["bot_require_code_grant"] = false,
                ["flags"] = 0,
                ["owner"] = User(Discord["Bot"], true)
            }));
            // Every command gets a new id and version "1" on each call. Discord instead keeps the
            // id of a command whose name already exists when the list is overwritten.
            api.MapPut("/applications/{app}/guilds/{guild}/commands", async (HttpRequest request, string app, string guild) =>
            {
                JsonArray commands = (await Read(request)).Item1.AsArray();
                foreach (JsonNode command in commands)
                {
                    command["id"] = NewId().ToString();
                    command["application_id"] = app;
                    command["guild_id"] = guild;
                    command["version"] = "1";
                }
                return Json(commands);
            });
            api.MapPost("/users/@me/channels", async (HttpRequest request) =>
            {
                string recipient = (string)(await Read(request)).Item1["recipient_id"];
                JsonNode member = Discord["Members"].AsArray().FirstOrDefault(m => (string)m["Id"] == recipient);
                if (member == null)
                {
                    return Error(400, 50007, "Cannot send messages to this user");
                }
                ulong id;
                lock (gate)
                {
                    if (!dms.TryGetValue(recipient, out id))
                    {
                        id = NewId();
                        dms[recipient] = id;
                        channels[id] = new List<JsonObject>();
                    }
                }
                return Json(new JsonObject { ["id"] = id.ToString(), ["type"] = 1, ["last_message_id"] = null, ["recipients"] = new JsonArray(User(member, false)) });
            });

            api.MapPost("/channels/{channel}/messages", async (HttpRequest request, ulong channel) =>
            {
                (JsonNode payload, IFormFileCollection files) = await Read(request);
                bool guildChannel = GuildChannel(channel);
                lock (gate)
                {
                    if (!guildChannel && !channels.ContainsKey(channel))
                    {
                        return Error(404, 10003, "Unknown Channel");
                    }
                    //A member who closed the direct messages of the server's members
                    string recipient = dms.FirstOrDefault(dm => dm.Value == channel).Key;
                    if (Discord["Members"].AsArray().Any(m => (string)m["Id"] == recipient && (bool?)m["ClosedDms"] == true))
                    {
                        return Error(403, 50007, "Cannot send messages to this user");
                    }
                }
                if (string.IsNullOrEmpty((string)payload["content"]) && (payload["embeds"]?.AsArray().Count ?? 0) == 0 && (files?.Count ?? 0) == 0)
                {
                    return Error(400, 50006, "Cannot send an empty message");
                }
                ulong id = NewId();
                // Mentions are never read from the content and stay empty, and mention_everyone is
                // always false, unlike Discord, which fills them from the content and
                // allowed_mentions. No MESSAGE_CREATE is dispatched on the gateway, as Discord
                // does for a bot with the message intents.
                JsonObject message = new JsonObject
                {
                    ["id"] = id.ToString(),
                    ["channel_id"] = channel.ToString(),
                    ["author"] = User(Discord["Bot"], true),
                    ["content"] = (string)payload["content"] ?? "",
                    ["timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
                    ["edited_timestamp"] = null,
                    ["tts"] = false,
                    ["mention_everyone"] = false,
                    ["mentions"] = new JsonArray(),
                    ["mention_roles"] = new JsonArray(),
                    ["attachments"] = await Save(request, files),
                    ["embeds"] = payload["embeds"]?.DeepClone() ?? new JsonArray(),
                    ["pinned"] = false,
                    ["type"] = 0
                };
                if (guildChannel)
                {
                    message["guild_id"] = (string)Discord["Guild"]["Id"];
                }
                lock (gate)
                {
                    if (!channels.ContainsKey(channel))
                    {
                        channels[channel] = new List<JsonObject>();
                    }
                    channels[channel].Add(message);
                    reactions[id] = new List<(string, string)>();
                    return Json(Render(message));
                }
            });
            api.MapGet("/channels/{channel}/messages/{id}", (ulong channel, ulong id) =>
            {
                lock (gate)
                {
                    JsonObject message = Find(channel, id);
                    return message == null ? Error(404, 10008, "Unknown Message") : Json(Render(message));
                }
            });
            // Edits dispatch no MESSAGE_UPDATE on the gateway, unlike Discord.
            api.MapPatch("/channels/{channel}/messages/{id}", async (HttpRequest request, ulong channel, ulong id) =>
            {
                (JsonNode payload, IFormFileCollection files) = await Read(request);
                JsonArray saved = await Save(request, files);
                lock (gate)
                {
                    JsonObject message = Find(channel, id);
                    if (message == null)
                    {
                        return Error(404, 10008, "Unknown Message");
                    }
                    if (payload.AsObject().ContainsKey("content"))
                    {
                        message["content"] = (string)payload["content"] ?? "";
                    }
                    if (payload.AsObject().ContainsKey("embeds"))
                    {
                        message["embeds"] = payload["embeds"]?.DeepClone() ?? new JsonArray();
                    }
                    if (payload.AsObject().ContainsKey("attachments"))
                    {
                        //Attachments named by id are kept, the uploaded files are added
                        List<string> kept = payload["attachments"].AsArray().Select(a => a["id"].ToString()).ToList();
                        JsonArray list = new JsonArray(message["attachments"].AsArray().Where(a => kept.Contains((string)a["id"])).Select(a => a.DeepClone()).ToArray());
                        foreach (JsonNode attachment in saved)
                        {
                            list.Add(attachment.DeepClone());
                        }
                        message["attachments"] = list;
                    }
                    message["edited_timestamp"] = DateTimeOffset.UtcNow.ToString("o");
                    return Json(Render(message));
                }
            });
            // Deletes dispatch no MESSAGE_DELETE on the gateway, unlike Discord.
            api.MapDelete("/channels/{channel}/messages/{id}", (ulong channel, ulong id) =>
            {
                lock (gate)
                {
                    JsonObject message = Find(channel, id);
                    if (message == null)
                    {
                        return Error(404, 10008, "Unknown Message");
                    }
                    channels[channel].Remove(message);
                    return Results.NoContent();
                }
            });
            // The emoji is kept as its raw text with a null id. Discord parses a custom emoji
            // given as name:id into its name and id.
            api.MapPut("/channels/{channel}/messages/{id}/reactions/{emoji}/@me", (ulong channel, ulong id, string emoji) =>
                React(channel, id, emoji, (string)Discord["Bot"]["Id"]));
            api.MapDelete("/channels/{channel}/messages/{id}/reactions/{emoji}/{user}", (ulong channel, ulong id, string emoji, string user) =>
            {
                lock (gate)
                {
                    if (Find(channel, id) == null)
                    {
                        return Error(404, 10008, "Unknown Message");
                    }
                    // Removing a reaction dispatches no MESSAGE_REACTION_REMOVE, unlike Discord.
                    // Removing a reaction that is absent also answers 204 here.
                    reactions[id].Remove((emoji, user == "@me" ? (string)Discord["Bot"]["Id"] : user));
                    return Results.NoContent();
                }
            });
            app.MapGet("/attachments/{id}/{file}", (string id, string file) =>
            {
                string path = Path.Combine(attachments, $"{id}-{Path.GetFileName(file)}");
                return File.Exists(path) ? Results.File(path) : Results.NotFound();
            });
            api.Map("/gateway", Gateway);

            //Control routes, for a person or a test
            app.MapGet("/control/channels/{channel}/messages", (ulong channel) =>
            {
                lock (gate)
                {
                    return Json(new JsonArray((channels.GetValueOrDefault(channel) ?? new List<JsonObject>()).Select(Control).ToArray()));
                }
            });
            app.MapGet("/control/dm/{user}/messages", (string user) =>
            {
                lock (gate)
                {
                    return Json(new JsonArray((dms.TryGetValue(user, out ulong channel) ? channels[channel] : new List<JsonObject>()).Select(Control).ToArray()));
                }
            });
            app.MapPost("/control/channels/{channel}/messages/{id}/reactions/{emoji}/{user}", (ulong channel, ulong id, string emoji, string user) =>
                Discord["Members"].AsArray().Any(m => (string)m["Id"] == user) ? React(channel, id, emoji, user) : Error(404, 10013, "Unknown User"));
            app.MapGet("/control/presence", () => Json(presence?.DeepClone() ?? new JsonObject()));
            //Discord asks the bot to reconnect (op 7)
            app.MapPost("/control/gateway/reconnect", async () =>
            {
                await Send(socket, new JsonObject { ["op"] = 7 });
                return Results.Ok();
            });
        }

        JsonNode Discord => data()["Discord"];

        bool GuildChannel(ulong channel) => Discord["Channels"].AsArray().Any(c => (string)c["Id"] == channel.ToString());

        ulong NewId() => ((ulong)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000) << 22) + (ulong)(Interlocked.Increment(ref counter) & 0x3FFFFF);

        JsonObject Find(ulong channel, ulong id) =>
            channels.GetValueOrDefault(channel)?.FirstOrDefault(message => (string)message["id"] == id.ToString());

        //Message as Discord returns it, with its reactions counted
        JsonObject Render(JsonObject message)
        {
            JsonObject copy = message.DeepClone().AsObject();
            string bot = (string)Discord["Bot"]["Id"];
            copy["reactions"] = new JsonArray(reactions[ulong.Parse((string)message["id"])].GroupBy(r => r.Emoji).Select(g => (JsonNode)new JsonObject
            {
                ["count"] = g.Count(),
                ["count_details"] = new JsonObject { ["normal"] = g.Count(), ["burst"] = 0 },
                ["me"] = g.Any(r => r.User == bot),
                ["me_burst"] = false,
                ["burst_colors"] = new JsonArray(),
                ["emoji"] = new JsonObject { ["id"] = null, ["name"] = g.Key }
            }).ToArray());
            return copy;
        }

        //Message for the control routes: who reacted with what
        JsonNode Control(JsonObject message)
        {
            JsonObject copy = message.DeepClone().AsObject();
            copy["reactions"] = new JsonArray(reactions[ulong.Parse((string)message["id"])].Select(r => (JsonNode)new JsonObject { ["emoji"] = r.Emoji, ["user_id"] = r.User }).ToArray());
            return copy;
        }

        IResult React(ulong channel, ulong id, string emoji, string user)
        {
            lock (gate)
            {
                if (Find(channel, id) == null)
                {
                    return Error(404, 10008, "Unknown Message");
                }
                if (reactions[id].Contains((emoji, user)))
                {
                    return Results.NoContent();
                }
                reactions[id].Add((emoji, user));
            }
            JsonObject reaction = new JsonObject
            {
                ["user_id"] = user,
                ["channel_id"] = channel.ToString(),
                ["message_id"] = id.ToString(),
                ["emoji"] = new JsonObject { ["id"] = null, ["name"] = emoji },
                ["burst"] = false,
                ["type"] = 0
            };
            if (GuildChannel(channel))
            {
                reaction["guild_id"] = (string)Discord["Guild"]["Id"];
                reaction["member"] = Member(Discord["Bot"]["Id"].ToString() == user ? Discord["Bot"] : Discord["Members"].AsArray().First(m => (string)m["Id"] == user));
            }
            _ = Dispatch("MESSAGE_REACTION_ADD", reaction);
            return Results.NoContent();
        }

        //Body of a message: JSON, or multipart with payload_json and files
        static async Task<(JsonNode, IFormFileCollection)> Read(HttpRequest request)
        {
            if (request.HasFormContentType)
            {
                IFormCollection form = await request.ReadFormAsync();
                return (JsonNode.Parse(form["payload_json"].ToString()), form.Files);
            }
            return (JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()), null);
        }

        //Uploaded files are saved in the attachments folder
        async Task<JsonArray> Save(HttpRequest request, IFormFileCollection files)
        {
            JsonArray list = new JsonArray();
            Directory.CreateDirectory(attachments);
            foreach (IFormFile file in files ?? (IEnumerable<IFormFile>)Array.Empty<IFormFile>())
            {
                string id = NewId().ToString();
                string name = Path.GetFileName(file.FileName);
                using (FileStream stream = File.Create(Path.Combine(attachments, $"{id}-{name}")))
                {
                    await file.CopyToAsync(stream);
                }
                string url = $"http://{request.Host}/attachments/{id}/{name}";
                list.Add(new JsonObject { ["id"] = id, ["filename"] = name, ["size"] = file.Length, ["url"] = url, ["proxy_url"] = url, ["content_type"] = file.ContentType });
            }
            return list;
        }

        JsonObject User(JsonNode user, bool bot) => new JsonObject
        {
            ["id"] = (string)user["Id"],
            ["username"] = (string)user["Name"],
            ["global_name"] = (string)user["Name"],
            ["discriminator"] = "0",
            ["avatar"] = null,
            ["bot"] = bot,
            ["public_flags"] = 0
        };

        JsonObject Member(JsonNode member) => new JsonObject
        {
            ["user"] = User(member, (string)member["Id"] == (string)Discord["Bot"]["Id"]),
            ["nick"] = null,
            ["roles"] = member["Roles"]?.DeepClone() ?? new JsonArray(),
            ["joined_at"] = "2026-01-01T00:00:00+00:00",
            ["deaf"] = false,
            ["mute"] = false,
            ["pending"] = false,
            ["flags"] = 0
        };

        //Without the GuildMembers intent, the guild comes with the bot as its only member
        JsonObject Guild(bool allMembers)
        {
            JsonNode discord = Discord;
            string id = (string)discord["Guild"]["Id"];
            JsonArray members = new JsonArray(discord["Members"].AsArray().Where(m => allMembers).Append(discord["Bot"]).Select(m => (JsonNode)Member(m)).ToArray());
            //The @everyone role has the guild's id
            JsonArray roles = new JsonArray(new[] { new JsonObject { ["Id"] = id, ["Name"] = "@everyone" } }.Concat(discord["Roles"].AsArray().Select(r => r.AsObject())).Select((r, i) => (JsonNode)new JsonObject
            {
                // Every role gets the same permissions, color 0 and mentionable true, and its
                // position is its order in the data. Discord keeps these per role.
                ["id"] = (string)r["Id"],
                ["name"] = (string)r["Name"],
                ["color"] = 0,
                ["hoist"] = false,
                ["position"] = i,
                ["permissions"] = "1071698660929",
                ["managed"] = false,
                ["mentionable"] = true,
                ["flags"] = 0
            }).ToArray());
            JsonArray guildChannels = new JsonArray(discord["Channels"].AsArray().Select((c, i) => (JsonNode)new JsonObject
            {
                ["id"] = (string)c["Id"],
                ["type"] = 0,
                ["guild_id"] = id,
                ["name"] = (string)c["Name"],
                ["position"] = i,
                ["permission_overwrites"] = new JsonArray(),
                ["nsfw"] = false,
                ["rate_limit_per_user"] = 0
            }).ToArray());
            // Presences always come empty, even with the presence intent, and member_count counts
            // the bot on top of the data's members.
            return new JsonObject
            {
                ["id"] = id,
                ["name"] = (string)discord["Guild"]["Name"],
                ["owner_id"] = (string)discord["Members"][0]["Id"],
                ["afk_timeout"] = 300,
                ["verification_level"] = 0,
                ["default_message_notifications"] = 0,
                ["explicit_content_filter"] = 0,
                ["mfa_level"] = 0,
                ["premium_tier"] = 0,
                ["system_channel_flags"] = 0,
                ["nsfw_level"] = 0,
                ["preferred_locale"] = "en-US",
                ["features"] = new JsonArray(),
                ["roles"] = roles,
                ["emojis"] = new JsonArray(),
                ["stickers"] = new JsonArray(),
                ["unavailable"] = false,
                ["large"] = false,
                ["joined_at"] = "2026-01-01T00:00:00+00:00",
                ["member_count"] = discord["Members"].AsArray().Count + 1,
                ["members"] = members,
                ["channels"] = guildChannels,
                ["threads"] = new JsonArray(),
                ["presences"] = new JsonArray(),
                ["voice_states"] = new JsonArray(),
                ["guild_scheduled_events"] = new JsonArray(),
                ["stage_instances"] = new JsonArray()
            };
        }

        //Gateway: Hello, Identify -> Ready and Guild Create, Resume -> Invalid Session, heartbeats, presence updates, member requests
        async Task Gateway(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using WebSocket ws = await context.WebSockets.AcceptWebSocketAsync();
            lock (gate)
            {
                socket = ws;
                sequence = 0;
            }
            await Send(ws, new JsonObject { ["op"] = 10, ["d"] = new JsonObject { ["heartbeat_interval"] = 41250 } });
            byte[] buffer = new byte[65536];
            while (ws.State == WebSocketState.Open)
            {
                using MemoryStream frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, context.RequestAborted);
                    frame.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                JsonNode payload = JsonNode.Parse(frame.ToArray());
                switch ((int)payload["op"])
                {
                    case 1:
                        await Send(ws, new JsonObject { ["op"] = 11 });
                        break;
                    case 2:
                        if ((string)payload["d"]["token"] != (string)Discord["Token"])
                        {
                            await ws.CloseAsync((WebSocketCloseStatus)4004, "Authentication failed.", default);
                            return;
                        }
                        await Dispatch("READY", new JsonObject
                        {
                            ["v"] = 10,
                            ["user"] = User(Discord["Bot"], true),
                            ["guilds"] = new JsonArray(new JsonObject { ["id"] = (string)Discord["Guild"]["Id"], ["unavailable"] = true }),
                            ["session_id"] = Guid.NewGuid().ToString("N"),
                            ["resume_gateway_url"] = $"ws://{context.Request.Host}/discord/gateway",
                            ["application"] = new JsonObject { ["id"] = (string)Discord["Bot"]["Id"], ["flags"] = 0 },
                            ["private_channels"] = new JsonArray(),
                            ["relationships"] = new JsonArray()
                        });
                        await Dispatch("GUILD_CREATE", Guild(((long)payload["d"]["intents"] & 2) != 0));
                        break;
                    case 3:
                        presence = payload["d"]?.DeepClone();
                        break;
                    case 6:
                        //No session is kept to resume: invalid session, the bot identifies again
                        await Send(ws, new JsonObject { ["op"] = 9, ["d"] = false });
                        break;
                    // The query, limit and user_ids of the request are ignored. Every member comes
                    // back in a single chunk, whatever the intents, whereas Discord filters the
                    // members and splits them into chunks.
                    case 8:
                        await Dispatch("GUILD_MEMBERS_CHUNK", new JsonObject
                        {
                            ["guild_id"] = (string)Discord["Guild"]["Id"],
                            ["members"] = Guild(true)["members"].DeepClone(),
                            ["chunk_index"] = 0,
                            ["chunk_count"] = 1,
                            ["not_found"] = new JsonArray(),
                            ["nonce"] = payload["d"]["nonce"]?.DeepClone()
                        });
                        break;
                }
            }
        }

        async Task Dispatch(string type, JsonObject d)
        {
            WebSocket ws;
            int s;
            lock (gate)
            {
                ws = socket;
                s = ++sequence;
            }
            if (ws != null && ws.State == WebSocketState.Open)
            {
                await Send(ws, new JsonObject { ["op"] = 0, ["t"] = type, ["s"] = s, ["d"] = d });
            }
        }

        async Task Send(WebSocket ws, JsonObject payload)
        {
            await sending.WaitAsync();
            try
            {
                await ws.SendAsync(Encoding.UTF8.GetBytes(payload.ToJsonString()), WebSocketMessageType.Text, true, default);
            }
            finally
            {
                sending.Release();
            }
        }

        static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");

        static IResult Error(int status, int code, string message) => Results.Json(new { message, code }, statusCode: status);
    }
}
