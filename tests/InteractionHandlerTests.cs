/*
 * Builds InteractionHandler through a DI container, registering the client and InteractionService
 * as singletons, and checks that InitializeAsync adds exactly one module named Tasks.
 */
using System.Linq;
using System.Threading.Tasks;
using Discord.Interactions;
using Discord.WebSocket;
using Interaction_Handler;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    public class InteractionHandlerTests
    {
        //Built as Program registers it, the handler adds the bot's interaction modules; this version defines no command
        [Fact]
        public async Task InitializeAddsTheBotsModules()
        {
            // InteractionService is created from the registered client, so the handler and the
            // service share a single DiscordSocketClient.
            ServiceProvider provider = new ServiceCollection()
                .AddSingleton(new DiscordSocketClient())
                .AddSingleton(services => new InteractionService(services.GetRequiredService<DiscordSocketClient>()))
                .AddSingleton<InteractionHandler>()
                .BuildServiceProvider();
            await provider.GetRequiredService<InteractionHandler>().InitializeAsync();

            InteractionService service = provider.GetRequiredService<InteractionService>();
            // Single fails if there are zero modules or more than one.
            Assert.Equal("Tasks", service.Modules.Single().Name);
            Assert.Empty(service.SlashCommands);
        }
    }
}
