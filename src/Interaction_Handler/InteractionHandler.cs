/*
 * Routes Discord interactions to the command modules. InitializeAsync registers every interaction
 * module in the running assembly with the service provider. It then wraps each incoming
 * interaction in a SocketInteractionContext and has the InteractionService execute the matching
 * command.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Discord.Interactions;
using Discord.WebSocket;

namespace Interaction_Handler
{
    public class InteractionHandler
    {
        private readonly DiscordSocketClient _client;
        private readonly InteractionService _commands;
        private readonly IServiceProvider _services;

        public InteractionHandler(DiscordSocketClient client, InteractionService commands, IServiceProvider services)
        {
            _client = client;
            _commands = commands;
            _services = services;
        }

        //Add the interaction modules and execute the interactions received
        public async Task InitializeAsync()
        {
            await _commands.AddModulesAsync(Assembly.GetExecutingAssembly(), _services);
            // A second InitializeAsync call would add a second handler, so each interaction would
            // run twice.
            _client.InteractionCreated += async (interaction) =>
            {
                SocketInteractionContext context = new SocketInteractionContext(_client, interaction);
                await _commands.ExecuteCommandAsync(context, _services);
            };
        }
    }
}
