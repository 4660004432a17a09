/*
 * Holds the Tasks, Api and configuration instances shared by every part of SQL, and creates the
 * three SQLite databases when their files are absent. The configuration is read once, from
 * config.yml in the application's base directory, when the class is first used.
 */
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
        public static IConfigurationRoot config = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddYamlFile("config.yml")
        .Build();

        //Create the missing databases from their schema
        public void CreateDatabases()
        {
            foreach (string name in new[] { "journal", "cartographie", "targetlist" })
            {
                // A database is built from its matching .sql script only when its .db file does
                // not exist, so an existing file is left as it is; the whole script runs through
                // one ExecuteNonQuery.
                if (!System.IO.File.Exists($"{name}.db"))
                {
                    using SQLiteConnection connection = new SQLiteConnection($"Data Source={name}.db;");
                    connection.Open();

                    SQLiteCommand command = connection.CreateCommand();
                    command.CommandText = System.IO.File.ReadAllText($"{name}.sql");
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
