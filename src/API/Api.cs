/*
 * Fetches alliance and user records over HTTP and turns the JSON replies into Alliance and User
 * objects. Each method builds a URL from the settings:galaxylifeapi entry of config.yml, which is
 * read from the executable's folder. It then sends a GET through the shared client and
 * deserializes the body with Newtonsoft.Json.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Objects;

namespace API
{
    public class Api
    {
        /// <summary>
        /// One static client serves every instance and call. GetStringAsync throws on a non-success
        /// status, so a reply such as 404 ends in an exception rather than a null result.
        /// </summary>
        static readonly HttpClient httpClient = new HttpClient();

        //Config
        public static IConfigurationRoot config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddYamlFile("config.yml")
            .Build();

        //Get alliance from its name
        public async Task<Alliance> GetAlliance(string name)
        {
            // Escaping keeps a name containing spaces or & as one query value; for example, "Red
            // Fox" is sent as Red%20Fox.
            string json = await httpClient.GetStringAsync($"{config["settings:galaxylifeapi"]}/Alliances/get?name={Uri.EscapeDataString(name)}");
            return JsonConvert.DeserializeObject<Alliance>(json);
        }

        //Get user from its id
        public async Task<User> GetUserWithId(ulong id)
        {
            string json = await httpClient.GetStringAsync($"{config["settings:galaxylifeapi"]}/Users/get?id={id}");
            return JsonConvert.DeserializeObject<User>(json);
        }

        //Get user from its name
        public async Task<User> GetUserWithName(string name)
        {
            string json = await httpClient.GetStringAsync($"{config["settings:galaxylifeapi"]}/Users/name?name={Uri.EscapeDataString(name)}");
            return JsonConvert.DeserializeObject<User>(json);
        }
    }
}
