/*
 * Stores target lists in the SQLite file targetlist.db: the lists in Lists, the alliances of each
 * list in Alliances with saved win and loss counts, wars in Guerre and timed shields in Shield.
 * Each method opens its own connection and runs one or more commands on it, and the connection is
 * disposed when its scope ends, so no connection is shared between calls. The war and shield
 * methods depend on each other: registering a war deletes the alliance's shield, and ending a war
 * marks it finished and calls AddShield. AddShield sets the shield length from how the win and
 * loss counts returned by Api.GetAlliance differ from the counts saved in Alliances. GetShield
 * deletes a shield that has run out when it reads it. The last two methods use a separate
 * journal.db and its own Guerre table to read or set a regen time for the wars in progress.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;

namespace SQLite
{
    public partial class SQL
    {
        //Get all target lists
        public async Task<List<Objects.TargetList>> GetTargetLists()
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = "SELECT * FROM Lists;";
            command.CommandText = request;

            List<Objects.TargetList> Lists = new List<Objects.TargetList>();
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Columns are read by position, so the column order of Lists must stay Id,
                    // Name, MessageId. MessageId is stored as text and turned into a ulong here,
                    // and a non-numeric value makes Convert.ToUInt64 throw.
                    Lists.Add(new Objects.TargetList(reader.GetInt32(0), reader.GetString(1), Convert.ToUInt64(reader.GetString(2))));
                }
            }

            return Lists;
        }

        //Create target list
        public async Task CreateTargetList(string Name)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // A new list starts with MessageId set to the text '0', which reads back as 0. Names
            // are not checked for duplicates, and GetTargetList returns the first row that matches
            // a name.
            string request = "INSERT INTO Lists(Name, MessageId) VALUES(@name, '0')";
            command.CommandText = request;
            command.Parameters.AddWithValue("@name", Name);
            command.ExecuteNonQuery();
        }

        //Delete target list
        public async Task DeleteTargetList(string Name)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            // The list is looked up before the connection opens. If no list has this name,
            // GetTargetList returns Id 0, so the deletes below then target ListId 0.
            Objects.TargetList list = await GetTargetList(Name);

            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // Rows in Shield, Guerre and Alliances that refer to the list are deleted before the
            // Lists row, so no child row is left pointing at an Id that no longer exists.
            string request = $"DELETE FROM Shield WHERE ListId = {list.Id}";
            command.CommandText = request;
            command.ExecuteNonQuery();

            request = $"DELETE FROM Guerre WHERE ListId = {list.Id}";
            command.CommandText = request;
            command.ExecuteNonQuery();

            request = $"DELETE FROM Alliances WHERE ListId = {list.Id}";
            command.CommandText = request;
            command.ExecuteNonQuery();

            request = $"DELETE FROM Lists WHERE Id = {list.Id}";
            command.CommandText = request;
            command.ExecuteNonQuery();
        }

        //Get target list from name
        public async Task<Objects.TargetList> GetTargetList(string Name)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();
            // The parameter is bound once and serves both queries on this command, because only
            // CommandText changes between them.
            command.Parameters.AddWithValue("@name", Name);

            string request = "SELECT Count(*) FROM Lists WHERE Name = @name;";
            command.CommandText = request;

            bool exist = false;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    // The count is read as a boolean, so any count of one or more gives true.
                    exist = reader.GetBoolean(0);
                }
            }

            if (exist)
            {
                request = "SELECT * FROM Lists WHERE Name = @name;";
                command.CommandText = request;

                // This default is returned if the second query finds no row.
                Objects.TargetList Liste = new Objects.TargetList();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        Liste = new Objects.TargetList(reader.GetInt32(0), reader.GetString(1), Convert.ToUInt64(reader.GetString(2)));
                    }
                }

                return Liste;
            }
            else
            {
                // An unknown name gives Id 0, an empty name and MessageId 0 rather than null, so
                // callers receive a value whatever the input.
                return new Objects.TargetList(0, "", 0);
            }
        }

        //id
        public async Task<int> GetListId(string Name)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = "SELECT Id FROM Lists WHERE Name = @name;";
            command.CommandText = request;
            command.Parameters.AddWithValue("@name", Name);

            // Returns 0 when no list has this name. Otherwise it returns the Id of the first
            // matching row.
            int id = 0;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    id = reader.GetInt32(0);
                }
            }

            return id;
        }

        //add alliance to target list
        public async Task<bool> AddTargetToList(int listid, string allianceid, int won, int lost)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // Counts the alliances already in the list. The limit below is 25, so a list holding
            // 24 can still accept one more.
            string request = $"SELECT Count(*) FROM Alliances WHERE ListId = {listid}";
            command.CommandText = request;

            int alliancecount = 0;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    alliancecount = reader.GetInt32(0);
                }
            }

            // The return value is true only when the list is already full, with 25 or more
            // alliances, and in that case nothing is inserted. It is false in every other case,
            // including when the alliance was already in the list and nothing was added. For
            // example, a count of 25 returns true, and a count of 3 with the alliance already
            // present returns false.
            if(alliancecount < 25)
            {
                // The parameter is added only at this point because the first count query does not
                // use it.
                command.Parameters.AddWithValue("@allianceid", allianceid);
                request = $"SELECT Count(*) FROM Alliances WHERE Id = @allianceid AND ListId = {listid}";
                command.CommandText = request;

                bool alreadyadded = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        alreadyadded = reader.GetBoolean(0);
                    }
                }

                if (!alreadyadded)
                {
                    // Wons and Losts saved here are the starting counts that AddShield later
                    // compares with the live counts from Api.
                    request = $"INSERT INTO Alliances(ListId, Id, Wons, Losts) VALUES ({listid}, @allianceid, {won}, {lost})";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }

                return false;
            }
            return true;
        }

        //remove alliance from target list
        public async Task<bool> RemoveTargetFromList(int listid, string allianceid)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();
            // The alliance id is matched as passed, against the Id column in Alliances and the
            // Alliance column in Shield and Guerre.
            command.Parameters.AddWithValue("@allianceid", allianceid);

            string request = $"SELECT Count(*) FROM Alliances WHERE Id = @allianceid AND ListId = {listid}";
            command.CommandText = request;

            bool alreadyadded = false;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    alreadyadded = reader.GetBoolean(0);
                }
            }

            // The method returns true only when the alliance was in the list. Its shield and war
            // rows for this list are deleted before the Alliances row itself.
            if (alreadyadded)
            {
                //If shield
                request = $"SELECT Count(*) FROM Shield WHERE Alliance = @allianceid AND ListId = {listid}";
                command.CommandText = request;

                bool shield = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        shield = reader.GetBoolean(0);
                    }
                }

                if (shield)
                {
                    request = $"DELETE FROM Shield WHERE Alliance = @allianceid AND ListId = {listid}";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }

                //if in war
                request = $"SELECT Count(*) FROM Guerre WHERE Alliance = @allianceid AND ListId = {listid}";
                command.CommandText = request;

                bool war = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        war = reader.GetBoolean(0);
                    }
                }
                if (war)
                {
                    // There is no InProgress filter, so both running and ended war rows for this
                    // alliance in this list are deleted.
                    request = $"DELETE FROM Guerre WHERE Alliance = @allianceid AND ListId = {listid}";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }


                //remove alliance
                request = $"DELETE FROM Alliances WHERE Id = @allianceid AND ListId = {listid}";
                command.CommandText = request;
                command.ExecuteNonQuery();

                return true;
            }
            return false;
        }

        //Get all alliances from targetlist
        public async Task<List<Objects.Target>> GetAlliancesFromList(int listid)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = $"SELECT Id, Wons, Losts FROM Alliances WHERE ListId = {listid}";
            command.CommandText = request;

            List<Objects.Target> targets = new List<Objects.Target>();
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    targets.Add(new Objects.Target(reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2)));
                }
            }

            return targets;
        }

        //Register war with target
        public async Task RegisterTargetWar(int listid, string allianceid)
        {
            // Declared outside the using block so the value is still available after the
            // connection is disposed. RemoveShield then opens its own connection.
            bool alreadyregistred = false;
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;"))
            {
                // The alliance is fetched before the connection opens. The rows are keyed by the
                // returned alliance.Id, not by the raw argument.
                Objects.Alliance alliance = await Api.GetAlliance(allianceid);

                connection.Open();

                SQLiteCommand command = connection.CreateCommand();
                command.Parameters.AddWithValue("@id", alliance.Id);

                // Only rows whose InProgress text is 'true' are counted, so an ended war marked
                // 'false' does not stop a new war from being registered.
                string request = $"SELECT Count(*) FROM Guerre WHERE Alliance = @id AND ListId = {listid} AND InProgress = 'true'";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        alreadyregistred = reader.GetBoolean(0);
                    }
                }

                if (!alreadyregistred)
                {
                    command.Parameters.AddWithValue("@opponent", alliance.OpponentAllianceId);
                    // InProgress is stored as the text 'true' or 'false', and every query compares
                    // it as text. OpponentAllianceId from Api is saved so that the war can be
                    // ended later.
                    request = $"INSERT INTO Guerre(ListId, Alliance, Opponent, InProgress) VALUES ({listid}, @id, @opponent, 'true')";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }
            }
            if(!alreadyregistred)
            {
                // The shield is removed only when a new war row was inserted. It is removed using
                // the allianceid argument as passed in.
                await RemoveShield(listid, allianceid);
            }
        }

        //Check if war with target is registered
        public async Task<bool> IsWarRegistred(int listid, string allianceid)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;"))
            {
                Objects.Alliance alliance = await Api.GetAlliance(allianceid);

                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = $"SELECT Count(*) FROM Guerre WHERE Alliance = @id AND ListId = {listid} AND InProgress = 'true'";
                command.CommandText = request;
                command.Parameters.AddWithValue("@id", alliance.Id);

                bool alreadyregistred = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        alreadyregistred = reader.GetBoolean(0);
                    }
                }

                return alreadyregistred;
            }
        }

        //Get war info (for update command)
        public async Task<Objects.War> GetWar(int listid, string allianceid)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;"))
            {
                Objects.Alliance alliance = await Api.GetAlliance(allianceid);

                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // Only the Opponent of the first running war is read.
                string request = $"SELECT Opponent FROM Guerre WHERE Alliance = @id AND ListId = {listid} AND InProgress = 'true'";
                command.CommandText = request;
                command.Parameters.AddWithValue("@id", alliance.Id);

                Objects.War war = new Objects.War();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The opponent is the only field taken from the database. The other War
                        // fields are filled with zeros, "true" and DateTime.MinValue. If no war is
                        // running, the default War created above is returned.
                        war = new Objects.War(0, reader.GetString(0), "true", 0, 0, 0, 0, DateTime.MinValue, DateTime.MinValue);
                    }
                }

                return war;
            }
        }

        //End target war
        public async Task EndTargetWar(int listid, string allianceid) 
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;"))
            {
                Objects.Alliance alliance = await Api.GetAlliance(allianceid);

                connection.Open();

                SQLiteCommand command = connection.CreateCommand();
                command.Parameters.AddWithValue("@id", alliance.Id);

                // If several running rows exist, the opponent of the first one read is used.
                string request = $"SELECT Opponent FROM Guerre WHERE Alliance = @id AND ListId = {listid} AND InProgress = 'true'";
                command.CommandText = request;

                string opponent = "";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        opponent = reader.GetString(0);
                    }
                }

                // The same filter is counted again to decide whether there is a running war to
                // end.
                request = $"SELECT Count(*) FROM Guerre WHERE Alliance = @id AND ListId = {listid} AND InProgress = 'true'";
                command.CommandText = request;

                bool inwar = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        inwar = reader.GetBoolean(0);
                    }
                }

                if(inwar)
                {
                    command.Parameters.AddWithValue("@opponent", opponent);
                    // The update also matches the opponent read above, so only that pairing's
                    // running rows are marked as ended.
                    request = $"UPDATE Guerre SET InProgress = 'false' WHERE Alliance = @id AND Opponent = @opponent AND ListId = {listid} AND InProgress = 'true';";
                    command.CommandText = request;
                    command.ExecuteNonQuery();

                    // AddShield opens its own connection while this one is still open. It is
                    // passed alliance.Id from Api rather than the raw argument.
                    await AddShield(listid, alliance.Id);
                }
            }
        }

        public async Task AddShield(int listid, string allianceid)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;"))
            {
                Objects.Alliance alliance = await Api.GetAlliance(allianceid);

                connection.Open();

                SQLiteCommand command = connection.CreateCommand();
                // Both ids are bound. The existing-shield check uses the raw allianceid argument,
                // while the Alliances lookup and the new Shield row use alliance.Id from Api.
                command.Parameters.AddWithValue("@allianceid", allianceid);
                command.Parameters.AddWithValue("@id", alliance.Id);

                string request = $"SELECT Count(*) FROM Shield WHERE Alliance = @allianceid AND ListId = {listid}";
                command.CommandText = request;

                bool alreadyshield = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        alreadyshield = reader.GetBoolean(0);
                    }
                }

                // An existing shield is deleted first, so the insert below replaces it instead of
                // adding a second row for the same key.
                if (alreadyshield)
                {
                    await RemoveShield(listid, allianceid);
                }

                // If the alliance has no Alliances row in this list, both counts stay at 0.
                int wons = 0;
                int losts = 0;

                request = $"SELECT Wons, Losts FROM Alliances WHERE Id = @id AND ListId = {listid}";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        wons = reader.GetInt32(0);
                        losts = reader.GetInt32(1);
                    }
                }

                // The shield lasts 48 hours if the alliance's won count rose and 72 hours if only
                // its lost count rose. Wins are checked first, so if both counts rose the shield
                // is 48 hours. If neither rose, the end time is now and the shield has already run
                // out. For example, saved counts of 10 and 4 against live counts of 11 and 4 give
                // 48 hours, and against live counts of 10 and 5 give 72 hours.
                DateTime endtime = DateTime.Now;
                if (wons < alliance.WarsWon)
                {
                    TimeSpan shield = TimeSpan.FromHours(48);
                    endtime += shield;
                }
                else if (losts < alliance.WarsLost)
                {
                    TimeSpan shield = TimeSpan.FromHours(72);
                    endtime += shield;
                }

                // The end time is written as text in DateTime's default format for the current
                // culture. GetShield reads it back with DateTime.Parse, which uses that same
                // culture.
                request = $"INSERT INTO Shield(ListId, Alliance, EndTime) VALUES ({listid}, @id, '{endtime}')";
                command.CommandText = request;
                command.ExecuteNonQuery();

                // The saved counts are moved up to the live values, so the next AddShield call
                // measures only the change from this point on.
                request = $"UPDATE Alliances SET Wons = {alliance.WarsWon} WHERE Id = @id AND ListId = {listid}";
                command.CommandText = request;
                command.ExecuteNonQuery();

                request = $"UPDATE Alliances SET Losts = {alliance.WarsLost} WHERE Id = @id AND ListId = {listid}";
                command.CommandText = request;
                command.ExecuteNonQuery();
            }
        }

        public async Task RemoveShield(int listid, string allianceid)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // Deletes every shield row for this alliance in the list. Running it when no such
                // row exists changes nothing.
                string request = $"DELETE FROM Shield WHERE Alliance = @allianceid AND ListId = {listid}";
                command.CommandText = request;
                command.Parameters.AddWithValue("@allianceid", allianceid);
                command.ExecuteNonQuery();
            }
        }

        public async Task<DateTime> GetShield(int listid, string allianceid)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = $"SELECT EndTime FROM Shield WHERE Alliance = @allianceid AND ListId = {listid}";
                command.CommandText = request;
                command.Parameters.AddWithValue("@allianceid", allianceid);

                string endtime = "";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        endtime = reader.GetString(0);
                    }
                }

                // An empty string means there is no shield row, and this is reported as
                // DateTime.MinValue.
                if(endtime == "")
                {
                    return DateTime.MinValue;
                }

                // A shield whose end time is now or earlier is deleted as it is read, but that
                // past end time is still returned. For example, a stored end of 10:00 read at
                // 11:00 deletes the row and returns 10:00.
                if(DateTime.Parse(endtime) <= DateTime.Now)
                {
                    await RemoveShield(listid, allianceid);
                }

                return DateTime.Parse(endtime);
            }
        }

        //Set target list messageId
        public async Task SetTargetListMessageId(int listid, ulong messageId)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // MessageId is stored as text, the same form as the initial '0' and the form that
            // Convert.ToUInt64 parses when reading.
            string request = $"UPDATE Lists SET MessageId = '{messageId}' WHERE Id = {listid}";
            command.CommandText = request;
            command.ExecuteNonQuery();
        }

        //get target list messageId
        public async Task<ulong> GetTargetListMessageId(int listid)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=targetlist.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // For an unknown list Id the method returns 0, the same value as a list whose
            // MessageId is still '0'.
            string request = $"SELECT Count(*) FROM Lists WHERE Id = {listid}";
            command.CommandText = request;

            bool set = false;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    set = reader.GetBoolean(0);
                }
            }

            if(set)
            {
                request = $"SELECT MessageId FROM Lists WHERE Id = {listid}";
                command.CommandText = request;

                ulong messageId = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        messageId = Convert.ToUInt64(reader.GetString(0));
                    }
                }

                return messageId;
            }
            else
            {
                return 0;
            }
        }

        //Get regen time (for .instawar)
        public async Task<int> GetRegenTime()
        {
            // This connection goes to journal.db, whose Guerre table has a RegenTime column that
            // targetlist.db's table is not queried for.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = "SELECT Count(*) FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                bool WIP = false;
                int regentime = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        WIP = reader.GetBoolean(0);
                    }
                }
                if (WIP)
                {
                    // If several wars are in progress, only the first row's RegenTime is returned.
                    // If none are, the result is 0.
                    request = "SELECT RegenTime FROM Guerre WHERE InProgress = 'true';";
                    command.CommandText = request;

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            regentime = reader.GetInt32(0);
                        }
                    }

                    return regentime;
                }
                else
                {
                    return 0;
                }
            }
        }

        //Set regen time (.instawar)
        public async Task SetRegenTime(int respawn)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = "SELECT Count(*) FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                bool WIP = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        WIP = reader.GetBoolean(0);
                    }
                }
                if (WIP)
                {
                    // Writes the same RegenTime to every war row in progress in journal.db.
                    // Nothing changes when no war is in progress.
                    request = $"UPDATE Guerre SET RegenTime = {respawn} WHERE InProgress = 'true';";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
