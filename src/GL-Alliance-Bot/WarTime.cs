/*
 * Records alliance wars in journal.db. The Guerre table holds one row per war with its opponent,
 * start and end points, times and the ids of its war and dashboard messages, and Joueurs holds
 * each member's war points at start and end. The current war is the Guerre row whose InProgress
 * text is 'true'. DeclareWar inserts that row, snapshots both alliances' members and prepares
 * Coords rows in cartographie.db for the enemy; EndWar stores final points, sets InProgress to
 * 'false' and clears Cooldown and Reservation. CheckRegistredWar and CheckWar compare the stored
 * war with the API and end it when the opponent has changed, and the remaining methods read or
 * update single war and player records.
 */
using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace SQLite
{
    public partial class SQL
    {
        //Check if war ended without end command
        public async Task CheckRegistredWar(Discord.ITextChannel channel)
        {
            // Both stay empty when no war is in progress; the method then only fetches its own
            // alliance and closes nothing.
            string enemies = "";
            string messageId = "";
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = "SELECT Enemies FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        enemies = reader.GetString(0);
                    }
                }

                // The second query is bound to the enemy just read, so it returns the in-progress
                // war's announcement message id.
                request = "SELECT MessageId FROM Guerre WHERE InProgress = 'true' AND Enemies = @enemies;";
                command.CommandText = request;
                command.Parameters.AddWithValue("@enemies", enemies);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        messageId = reader.GetString(0);
                    }
                }
            }


            Objects.Alliance alliance_enemie = new Objects.Alliance();
            if (enemies != "")
            {
                alliance_enemie = await Api.GetAlliance(enemies);
            }

            // The alliance's own id comes from settings:allianceid in config.yml; its
            // OpponentAllianceId is the API's view of the current opponent.
            Objects.Alliance alliance_allie = await Api.GetAlliance(SQL.config["settings:allianceid"]);

            if (enemies != "")
            {
                // The comparison ignores case. When the stored opponent is no longer the API's
                // current one, the war ended without the end command, so its message is updated
                // through Tasks.EndWarMessage and EndWar stores both alliances' current war points
                // as final.
                if (alliance_enemie.Id.ToUpper() != alliance_allie.OpponentAllianceId.ToUpper())
                {
                    Console.WriteLine($"[{DateTime.Now}] Closure of an old war...");
                    // The message id is stored as text and parsed back to ulong to fetch the war
                    // message from the channel.
                    Discord.IUserMessage message = (Discord.IUserMessage)await channel.GetMessageAsync(ulong.Parse(messageId));
                    await Tasks.EndWarMessage(message);
                    await EndWar(enemies, alliance_allie.WarPoints, alliance_enemie.WarPoints);
                    Console.WriteLine($"[{DateTime.Now}] Old war closed!");
                }
            }

        }

        //Verify if war already exist
        public async Task<bool> CheckWar(string Opponent, Discord.ITextChannel channel)
        {
            // The result says whether a war against Opponent is still in progress; any in-progress
            // war against someone else is closed first.
            string enemies = "";
            string messageId = "";
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = "SELECT Enemies FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        enemies = reader.GetString(0);
                    }
                }

                request = "SELECT MessageId FROM Guerre WHERE InProgress = 'true' AND Enemies = @enemies;";
                command.CommandText = request;
                command.Parameters.AddWithValue("@enemies", enemies);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        messageId = reader.GetString(0);
                    }
                }
            }

            Objects.Alliance alliance_enemie = new Objects.Alliance();
            if(enemies != "") 
            { 
                alliance_enemie = await Api.GetAlliance(enemies); 
            }
            
            Objects.Alliance alliance_allie = await Api.GetAlliance(SQL.config["settings:allianceid"]);

            if(enemies != "")
            {
                // Unlike CheckRegistredWar, this comparison is exact and case-sensitive, and
                // EndWar runs before the war message is updated.
                if (enemies != Opponent)
                {
                    Console.WriteLine($"[{DateTime.Now}] Closure of an old war...");
                    await EndWar(enemies, alliance_allie.WarPoints, alliance_enemie.WarPoints);
                    Discord.IUserMessage message = (Discord.IUserMessage)await channel.GetMessageAsync(ulong.Parse(messageId));
                    await Tasks.EndWarMessage(message);
                    Console.WriteLine($"[{DateTime.Now}] Old war closed!");
                }
            }

            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // Only the newest war against Opponent counts, by WarId DESC. A finished war with
                // id 4 and a running one with id 7 give true, and no row at all gives false.
                string request = "SELECT InProgress FROM Guerre WHERE Enemies = @opponent ORDER BY WarId DESC;";
                command.CommandText = request;
                command.Parameters.AddWithValue("@opponent", Opponent);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {

                    string InProgress = "";
                    if (reader.Read())
                    {
                        InProgress = reader.GetString(0);
                    }
                    // An empty value means no war with this opponent was ever recorded; otherwise
                    // the stored 'true' or 'false' text is converted with Convert.ToBoolean.
                    if (InProgress == "")
                    {
                        return false;
                    }
                    else
                    {
                        return System.Convert.ToBoolean(InProgress);
                    }
                }
            }
        }

        //Get message ID for update command
        public async Task<ulong> GetMessageId()
        {
            // Stays 0 when no war is in progress.
            ulong messageId = 0;
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = "SELECT MessageId FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        messageId = Convert.ToUInt64(reader.GetString(0));
                    }
                }
            }

            return messageId;
        }

        //Set message ID for update command
        public async Task SetMessageId(ulong messageId)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // The id is written to the current war's row, where GetMessageId and WarInfo look
                // for it.
                string request = $"UPDATE Guerre SET MessageId = {messageId} WHERE InProgress = 'true';";
                command.CommandText = request;

                command.ExecuteNonQuery();
            }
        }

        //Get dashboard message ID for update command
        public async Task<ulong> GetDashboardId()
        {
            // Stays 0 when no war is in progress; the stored value is read as text and converted
            // with Convert.ToUInt64.
            ulong messageId = 0;
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = "SELECT DashboardId FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        messageId = Convert.ToUInt64(reader.GetString(0));
                    }
                }
            }

            return messageId;
        }

        //Set dashboard message ID for update command
        public async Task SetDashboardId(ulong dashboardId)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // GetDashboardId and GetWar find the war through this value.
                string request = $"UPDATE Guerre SET DashboardId = {dashboardId} WHERE InProgress = 'true';";
                command.CommandText = request;

                command.ExecuteNonQuery();
            }
        }

        //Create war
        public async Task DeclareWar(string Opponent, int AlliesPoints, int EnemiesPoints, Discord.IUserMessage message, Discord.IUserMessage dashboard)
        {
            // The regeneration time at the moment of declaration is saved in the war's row.
            int regenTime = await Tasks.RegenTime();

            //Set war in journal.db
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // Start and end times both get the current time, and both end point totals get 0;
                // EndWar later overwrites them. Dates are stored as the DateTime's text in the
                // current culture, which WarInfo and GetWar read back with DateTime.Parse.
                string request = $"INSERT INTO Guerre(Enemies, InProgress, RegenTime, AlliesStartPoints, EnemiesStartPoints, AlliesEndPoints, EnemiesEndPoints, WarStartAt, WarEndsAt, MessageId, DashboardId) VALUES (@opponent, 'true', {regenTime}, {AlliesPoints}, {EnemiesPoints}, 0, 0, '{DateTime.Now}', '{DateTime.Now}', {message.Id}, {dashboard.Id});";
                command.CommandText = request;
                command.Parameters.AddWithValue("@opponent", Opponent);
                command.ExecuteNonQuery();

                // The new war's id is read back through the InProgress flag, and every Joueurs row
                // below carries it.
                request = "SELECT WarId FROM Guerre WHERE InProgress = 'true'";
                command.CommandText = request;

                int WarId = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        WarId = reader.GetInt32(0);
                    }
                }

                Objects.Alliance enemies = await Api.GetAlliance(Opponent);
                Objects.Alliance allies = await Api.GetAlliance(config["settings:allianceid"]);

                // Each member of both alliances gets one Joueurs row with WarPointsStart and
                // WarPointsEnd both set to the current total. EndWar and UpdatePlayerWarpoints
                // later replace WarPointsEnd, so a member starting at 1200 and ending at 1350
                // gained 150 during the war.
                for (int i = 0; i < enemies.Members.Length; i++)
                {
                    Newtonsoft.Json.Linq.JObject Membre = enemies.Members[i];
                    Objects.AllianceUser user = Membre.ToObject<Objects.AllianceUser>();

                    // A fresh command per member keeps exactly one @name parameter on each INSERT.
                    command = connection.CreateCommand();
                    request = $"INSERT INTO Joueurs(War, Id, Name, WarPointsStart, WarPointsEnd) VALUES ({WarId}, {user.Id}, @name, {user.TotalWarPoints}, {user.TotalWarPoints});";
                    command.CommandText = request;
                    command.Parameters.AddWithValue("@name", user.Name);
                    command.ExecuteNonQuery();
                    
                }
                for (int i = 0; i < allies.Members.Length; i++)
                {
                    Newtonsoft.Json.Linq.JObject Membre = allies.Members[i];
                    Objects.AllianceUser user = Membre.ToObject<Objects.AllianceUser>();

                    command = connection.CreateCommand();
                    request = $"INSERT INTO Joueurs(War, Id, Name, WarPointsStart, WarPointsEnd) VALUES ({WarId}, {user.Id}, @name, {user.TotalWarPoints}, {user.TotalWarPoints});";
                    command.CommandText = request;
                    command.Parameters.AddWithValue("@name", user.Name);
                    command.ExecuteNonQuery();
                }
            }

            //Register enemies and their number of planets in cartographie.db
            using SQLiteConnection connection2 = new SQLiteConnection("Data Source=cartographie.db;");
            connection2.Open();

            SQLiteCommand command2 = connection2.CreateCommand();
            // The enemy alliance is fetched again for this second pass, and each member is then
            // looked up by name to get the Id and Planets array that Coords stores.
            Objects.Alliance enemies2 = await Api.GetAlliance(Opponent);

            for (int i = 0; i < enemies2.Members.Length; i++)
            {
                Newtonsoft.Json.Linq.JObject Membre = enemies2.Members[i];
                Objects.AllianceUser aliuser = Membre.ToObject<Objects.AllianceUser>();

                Objects.User user = await Api.GetUserWithName(aliuser.Name);


                //Create new user if not in db

                bool ispresent = await IsInCarto(user.Id.ToString());
                string request2;
                // New enemies get a blank Coords row and known ones only a refreshed planet count,
                // so coordinates recorded in earlier wars are kept.
                if (!ispresent)
                {
                    request2 = $"INSERT INTO Coords(UserId, Nb_Planetes, Main, C1, C2, C3, C4, C5, C6, C7, C8, C9, C10, C11) VALUES ({user.Id}, {user.Planets.Length}, '', '', '', '', '', '', '', '', '', '', '', '');";
                    command2.CommandText = request2;
                    command2.ExecuteNonQuery();
                }
                else
                {
                    //Update Number of planets
                    request2 = $"UPDATE Coords SET Nb_Planetes = {user.Planets.Length} WHERE UserId = {user.Id};";
                    command2.CommandText = request2;
                    command2.ExecuteNonQuery();
                }
            }
        }

        //Closure of a war :
        public async Task EndWar(string Opponent, int AlliesPoints, int EnemiesPoints)
        {
            // The war id must be read while InProgress is still 'true'; once the flag is cleared
            // below, this lookup would find nothing, and the Joueurs and Cooldown updates depend
            // on it.
            int WarId = 0;

            //Remove old war from journal.db
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                string request = "SELECT WarId FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        WarId = reader.GetInt32(0);
                    }
                }

                command = connection.CreateCommand();
                // Each update matches the war by opponent and InProgress 'true', so the flag is
                // cleared last, after the points and end time are stored.
                request = $"UPDATE Guerre SET AlliesEndPoints = {AlliesPoints} WHERE Enemies = @opponent AND InProgress = 'true';";
                command.CommandText = request;
                command.Parameters.AddWithValue("@opponent", Opponent);
                command.ExecuteNonQuery();

                command = connection.CreateCommand();
                request = $"UPDATE Guerre SET EnemiesEndPoints = {EnemiesPoints} WHERE Enemies = @opponent AND InProgress = 'true';";
                command.CommandText = request;
                command.Parameters.AddWithValue("@opponent", Opponent);
                command.ExecuteNonQuery();

                command = connection.CreateCommand();
                request = $"UPDATE Guerre SET WarEndsAt = '{DateTime.Now}' WHERE Enemies = @opponent AND InProgress = 'true';";
                command.CommandText = request;
                command.Parameters.AddWithValue("@opponent", Opponent);
                command.ExecuteNonQuery();

                command = connection.CreateCommand();
                request = "UPDATE Guerre SET InProgress = 'false' WHERE Enemies = @opponent AND InProgress = 'true';";
                command.CommandText = request;
                command.Parameters.AddWithValue("@opponent", Opponent);
                command.ExecuteNonQuery();

                // Final totals come from a fresh API call and overwrite WarPointsEnd for each
                // member still listed in either alliance; a player who has left keeps the last
                // value written.
                Objects.Alliance enemies = await Api.GetAlliance(Opponent);
                Objects.Alliance allies = await Api.GetAlliance(config["settings:allianceid"]);

                for (int i = 0; i < enemies.Members.Length; i++)
                {
                    Newtonsoft.Json.Linq.JObject Membre = enemies.Members[i];
                    Objects.AllianceUser user = Membre.ToObject<Objects.AllianceUser>();

                    command = connection.CreateCommand();
                    request = $"UPDATE Joueurs SET WarPointsEnd = {user.TotalWarPoints} WHERE War = {WarId} AND Id = {user.Id};";
                    command.CommandText = request;
                    command.ExecuteNonQuery();

                }

                for (int i = 0; i < allies.Members.Length; i++)
                {
                    Newtonsoft.Json.Linq.JObject Membre = allies.Members[i];
                    Objects.AllianceUser user = Membre.ToObject<Objects.AllianceUser>();

                    command = connection.CreateCommand();
                    request = $"UPDATE Joueurs SET WarPointsEnd = {user.TotalWarPoints} WHERE War = {WarId} AND Id = {user.Id};";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }
            }

            //Clear Cooldown and Reservation in cartographie.db
            using (SQLiteConnection connection2 = new SQLiteConnection("Data Source=cartographie.db;"))
            {
                connection2.Open();

                SQLiteCommand command2 = connection2.CreateCommand();
                // Cooldowns are cleared only for the ended war, while every Reservation row is
                // deleted.
                string request2 = $"DELETE FROM Cooldown WHERE WarId = {WarId};";
                command2.CommandText = request2;
                command2.ExecuteNonQuery();

                command2 = connection2.CreateCommand();
                request2 = "DELETE FROM Reservation;";
                command2.CommandText = request2;
                command2.ExecuteNonQuery();
            }
        }

        //Get War info
        public async Task<Objects.War> WarInfo(ulong messageId)
        {
            // Returned as a default War when no row has this message id; if several rows match,
            // the last one read wins.
            Objects.War war = new Objects.War();
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = $"SELECT WarId, Enemies, InProgress, AlliesStartPoints, EnemiesStartPoints, AlliesEndPoints, EnemiesEndPoints, WarStartAt, WarEndsAt FROM Guerre WHERE MessageId = {messageId};";
            command.CommandText = request;

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // InProgress stays text here, and both dates are parsed back from the text
                    // that DeclareWar and EndWar stored.
                    war = new Objects.War(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5), reader.GetInt32(6), DateTime.Parse(reader.GetString(7)), DateTime.Parse(reader.GetString(8)));
                }
            }
            return war;
        }

        //Get War info from dashboard Id
        public async Task<Objects.War> GetWar(ulong dashboardId)
        {
            // Same read as WarInfo, keyed by the dashboard message id instead.
            Objects.War war = new Objects.War();
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = $"SELECT WarId, Enemies, InProgress, AlliesStartPoints, EnemiesStartPoints, AlliesEndPoints, EnemiesEndPoints, WarStartAt, WarEndsAt FROM Guerre WHERE DashboardId = {dashboardId};";
            command.CommandText = request;

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    war = new Objects.War(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5), reader.GetInt32(6), DateTime.Parse(reader.GetString(7)), DateTime.Parse(reader.GetString(8)));
                }
            }
            return war;
        }

        //Get War Points from opponent
        public async Task<Objects.WarPoints> GetWarPoints(string Opponent)
        {
            Objects.WarPoints wp = new Objects.WarPoints();
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // Only the newest war against the opponent is read, and only its start points; the
            // default WarPoints is returned when there is none.
            string request = "SELECT AlliesStartPoints, EnemiesStartPoints FROM Guerre WHERE Enemies = @opponent ORDER BY WarId DESC LIMIT 1;";
            command.CommandText = request;
            command.Parameters.AddWithValue("@opponent", Opponent);

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    wp = new Objects.WarPoints(reader.GetInt32(0), reader.GetInt32(1));
                }
            }
            return wp;
        }

        //Get player war points
        public async Task<int> GetPlayerPoints(int warId, ulong userId)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // Reads the player's total at the start of the given war, or 0 when the player was not
            // registered in it.
            string request = $"SELECT WarPointsStart FROM Joueurs WHERE War = {warId} AND Id = {userId}";
            command.CommandText = request;

            int WarPoints = 0;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    WarPoints = reader.GetInt32(0);
                }
            }
            return WarPoints;
        }

        //Get player war info
        public async Task<Objects.WarPlayer> WarPlayerInfo(int WarId, int Id)
        {
            // A default WarPlayer is returned when the player has no Joueurs row in that war.
            Objects.WarPlayer warplayer = new Objects.WarPlayer();
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = $"SELECT Id, Name, WarPointsStart, WarPointsEnd FROM Joueurs WHERE War = {WarId} AND Id = {Id};";
            command.CommandText = request;

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    warplayer = new Objects.WarPlayer(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3));
                }
            }
            return warplayer;
        }

        //Update Player Points (used for update command)
        public async Task UpdatePlayerWarpoints(int Id)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = "SELECT Count(*) FROM Guerre WHERE InProgress = 'true';";
            command.CommandText = request;

            bool war = false;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    war = reader.GetBoolean(0);
                }
            }

            // The current war id, or 0 when none is in progress.
            request = "SELECT WarId FROM Guerre WHERE InProgress = 'true';";
            command.CommandText = request;

            int warid = 0;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    warid = reader.GetInt32(0);
                }
            }


            // The stored name links the Joueurs row to the API: the player is fetched by name,
            // then their current alliance, whose member list carries TotalWarPoints.
            Objects.WarPlayer warplayer = await WarPlayerInfo(warid, Id);

            Objects.User user = await Api.GetUserWithName(warplayer.Name);
            Objects.Alliance alliance = await Api.GetAlliance(user.AllianceId);



            Objects.AllianceUser auser = new Objects.AllianceUser();
            // Members are matched by name. If none matches, auser stays at its default and its
            // default TotalWarPoints is what gets written.
            foreach (Newtonsoft.Json.Linq.JObject membre in alliance.Members)
            {
                Objects.AllianceUser allianceuser = membre.ToObject<Objects.AllianceUser>();
                if (allianceuser.Name == user.Name)
                {
                    auser = allianceuser;
                }
            }

            try
            {
                // The row is matched by name within the war, not by Id.
                request = $"UPDATE Joueurs SET WarPointsEnd = {auser.TotalWarPoints} WHERE War = {warid} AND Name = @name;";
                command.CommandText = request;
                command.Parameters.AddWithValue("@name", user.Name);
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Only this UPDATE is guarded; a failure is printed to the console and not
                // rethrown.
                Console.WriteLine(e.ToString());
            }
        }
    }
}
