using System;
using System.Data.SQLite;
using Microsoft.Extensions.Configuration;

namespace SQLite
{
    public partial class SQL
    {
        //Tasks class
        public static TASKS.Tasks Tasks = new TASKS.Tasks();

        //Api class
        public static API.Api Api = new API.Api();

        //Config
        public static Microsoft.Extensions.Configuration.IConfigurationRoot config = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddYamlFile("config.yml")
        .Build();
    }
}
