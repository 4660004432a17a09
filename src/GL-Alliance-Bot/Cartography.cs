/*
 * Keeps each player's planet coordinates, destruction cooldowns and attack reservations in
 * cartographie.db, and checks journal.db for the war in progress. Coords holds one row per user
 * with a Main slot and slots C1 to C11; an empty string means no coordinate is known, and planet
 * number 0 selects Main while n selects Cn. DownPlanet records a Cooldown row with a regeneration
 * deadline. CheckDown later finds rows whose deadline has passed, announces them in a Discord
 * channel and creates a Reservation row keyed by that message, which Reserve, GetReservation,
 * IsReserved and DeleteReservation then read or change. Every method opens its own connection and
 * runs its statements one after another on a single command.
 */
using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace SQLite
{
    public partial class SQL
    {
        //Check if user exists in cartographie.db
        public async Task<bool> IsInCarto(string userId)
        {
            // A count of matching Coords rows is read into this flag: no row gives false and one
            // or more rows give true.
            bool result = false;
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = "SELECT Count(*) FROM Coords WHERE UserId = @userId;";
            command.CommandText = request;
            // The id arrives as text and is parsed to long, the type bound for UserId; text that
            // is not a number throws FormatException, and a value above long.MaxValue throws
            // OverflowException.
            command.Parameters.AddWithValue("@userId", long.Parse(userId));

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    result = reader.GetBoolean(0);
                }
            }

            return result;
        }

        //Add new coords, returns "no" if it was added or the existing coord if one is already set
        public async Task<string> AddCoord(ulong userId, string coord, int planet)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            // The player's API record is fetched first because the length of its Planets array is
            // written to Nb_Planetes, both for a new row and on every later call.
            Objects.User user = await Api.GetUserWithId(userId);
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();
            // The coordinate is bound once as @coord and stays on the command while CommandText
            // changes; only the UPDATE that fills a free slot refers to it.
            command.Parameters.AddWithValue("@coord", coord);

            //Create new user if not in db
            string request = "";

            // IsInCarto opens its own connection to the same file, so this check and the insert
            // that follows are separate operations.
            bool isincarto = await IsInCarto(userId.ToString());
            if (!isincarto)
            {
                // A missing player gets a row with every coordinate slot set to an empty string,
                // so the slot reads below find the same empty marker that RemoveCoords writes.
                request = $"INSERT INTO Coords(UserId, Nb_Planetes, Main, C1, C2, C3, C4, C5, C6, C7, C8, C9, C10, C11) VALUES ({userId}, {user.Planets.Length}, '', '', '', '', '', '', '', '', '', '', '', '');";
                command.CommandText = request;
                command.ExecuteNonQuery();
            }

            //Update Number of planets
            request = $"UPDATE Coords SET Nb_Planetes = {user.Planets.Length} WHERE UserId = {userId};";
            command.CommandText = request;
            command.ExecuteNonQuery();


            // Stays empty if the SELECT returns no row, so a missing row reads the same as a free
            // slot.
            string coordindb = "";

            //If Main
            if (planet == 0)
            {
                // Planet 0 reads and writes the Main column.
                request = $"SELECT Main FROM Coords WHERE UserId = {userId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        coordindb = reader.GetString(0);
                    }
                }

                // Only a free slot is written: after storing the coordinate the method returns
                // "no", and otherwise it returns the coordinate already recorded and leaves it
                // unchanged; ForceEditCoord is the method that overwrites.
                if (coordindb == "")
                {
                    request = $"UPDATE Coords SET Main = @coord WHERE UserId = {userId};";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                    return "no";
                }
                else
                {
                    return coordindb;
                }
            }
            else
            {
                // The planet number becomes part of the column name: planet 3 reads C3 and planet
                // 11 reads C11. Only 0 to 11 match the slots created by the INSERT above.
                request = $"SELECT C{planet} FROM Coords WHERE UserId = {userId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        coordindb = reader.GetString(0);
                    }
                }

                // Same rule as for Main: an empty slot is filled with @coord and "no" is returned,
                // while an occupied slot's value is returned as it is.
                if (coordindb == "")
                {
                    request = $"UPDATE Coords SET C{planet} = @coord WHERE UserId = {userId};";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                    return "no";
                }
                else
                {
                    return coordindb;
                }
            }

        }

        //Edit coords that exist already 
        public async Task ForceEditCoord(ulong userId, string coord, int planet)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();
            // Overwrites the chosen slot whatever it holds, skipping the free-slot check that
            // AddCoord makes. It creates no row, so for a player without a Coords row the UPDATE
            // matches nothing and no coordinate is stored.
            command.Parameters.AddWithValue("@coord", coord);

            //If Main
            string request = "";
            if (planet == 0)
            {
                request = $"UPDATE Coords SET Main = @coord WHERE UserId = {userId};";
                command.CommandText = request;
                command.ExecuteNonQuery();
            }
            else
            {
                // Planet n writes column Cn, as in AddCoord; for example, planet 2 updates C2.
                request = $"UPDATE Coords SET C{planet} = @coord WHERE UserId = {userId};";
                command.CommandText = request;
                command.ExecuteNonQuery();
            }
        }

        //Remove coords
        public async Task RemoveCoords(ulong userId, int planet)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            //If Main
            string request;
            // Clearing writes an empty string, the same marker AddCoord treats as a free slot, so
            // a later AddCoord for this planet stores a new coordinate instead of returning the
            // old one.
            if (planet == 0)
            {
                request = $"UPDATE Coords SET Main = '' WHERE UserId = {userId};";
                command.CommandText = request;
                command.ExecuteNonQuery();
            }
            else
            {
                request = $"UPDATE Coords SET C{planet} = '' WHERE UserId = {userId};";
                command.CommandText = request;
                command.ExecuteNonQuery();
            }
        }

        //Get coords from discord id
        public async Task<string> GetCoords(ulong userId, int planet)
        {
            // Returned unchanged when the player has no row, so an empty result means either no
            // row or an empty slot.
            string coords = "";
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();
            string request = "";

            SQLiteCommand command = connection.CreateCommand();

            if (planet == 0)
            {
                request = $"SELECT Main FROM Coords WHERE UserId = {userId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        coords = reader.GetString(0);
                    }
                }
            }
            else
            {
                // Planet n is read from column Cn, with the same 0 to 11 mapping as AddCoord.
                request = $"SELECT C{planet} FROM Coords WHERE UserId = {userId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        coords = reader.GetString(0);
                    }
                }
            }
            return coords;
        }

        //Declare planet destroyed
        public async Task<bool> DownPlanet(ulong userId, int planet)
        {
            // WarId stays 0 when no Guerre row has InProgress 'true'.
            int WarId = 0;
            bool isinwar = false;
            // Regeneration time in hours, the unit the TimeSpan.FromHours calls below give it.
            int regenTime = await GetRegenTime();

            using (SQLiteConnection connection = new SQLiteConnection("Data Source=journal.db;"))
            {
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // The current war is the first Guerre row whose InProgress text is 'true'.
                string request = "SELECT WarId FROM Guerre WHERE InProgress = 'true';";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        WarId = reader.GetInt32(0);
                    }
                }

                // Membership is a count of Joueurs rows for this war and player, read as a flag.
                request = $"SELECT Count(*) FROM Joueurs WHERE War = {WarId} AND Id = {userId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        isinwar = reader.GetBoolean(0);
                    }
                }
            }

            // Cooldown and Reservation change only for a player registered in Joueurs for the
            // current war; the return value tells the caller whether the destruction was recorded.
            if (isinwar)
            {
                using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // isalreadydown is the count of this planet's Cooldown rows, read as a flag.
                string request = $"SELECT Count(*) FROM Cooldown WHERE UserId = {userId} AND Planet = {planet};";
                command.CommandText = request;

                bool isalreadydown = false;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        isalreadydown = reader.GetBoolean(0);
                    }
                }

                // Insert-or-update keeps one Cooldown row per player and planet, so a planet
                // destroyed again while still down gets a fresh deadline instead of a second row.
                if (!isalreadydown)
                {
                    // The deadline is now plus the regeneration hours: destroyed at 10:00 with a
                    // regen time of 12 gives 22:00 the same day. It is stored as the DateTime's
                    // text in the current culture's format, which GetCooldown and CheckDown read
                    // back with DateTime.Parse.
                    TimeSpan time = TimeSpan.FromHours(regenTime);
                    DateTime date = DateTime.Now + time;
                    request = $"INSERT INTO Cooldown(WarId, UserId, Planet, UpDateTime) VALUES ({WarId}, {userId}, {planet}, '{date}');";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }
                else
                {
                    TimeSpan time = TimeSpan.FromHours(regenTime);
                    DateTime date = DateTime.Now + time;
                    request = $"UPDATE Cooldown SET UpDateTime = '{date}' WHERE UserId = {userId} AND Planet = {planet};";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }

                bool isreserved = false;
                // A reservation on this enemy planet is removed because the planet is down again.
                // IsReserved then returns false for it, and once the new deadline has passed
                // CheckDown creates a fresh Reservation row.
                request = $"SELECT Count(*) FROM Reservation WHERE EnemieId = {userId} AND Planet = {planet}";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        isreserved = reader.GetBoolean(0);
                    }
                }

                if(isreserved)
                {
                    request = $"DELETE FROM Reservation WHERE EnemieId = {userId} AND Planet = {planet}";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }
                    
            }

            return isinwar;
        }

        //Get cooldown
        public async Task<DateTime> GetCooldown(int userId, int planet)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // Filled only when a Cooldown row exists; it then holds the deadline text written by
            // DownPlanet.
            string datetime = "";

            string request = $"SELECT Count(*) FROM Cooldown WHERE UserId = {userId} AND Planet = {planet};";
            command.CommandText = request;

            bool isdown = false;

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    isdown = reader.GetBoolean(0);
                }
            }

            

            // The result is the regeneration deadline of a destroyed planet, or DateTime.MinValue
            // as the "not down" value when the planet has no Cooldown row.
            if (isdown)
            {
                request = $"SELECT UpDateTime FROM Cooldown WHERE UserId = {userId} AND Planet = {planet};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        datetime = reader.GetString(0);
                    }
                }

                // DateTime.Parse reads the text in the current culture, the same culture
                // DownPlanet used to write it.
                return DateTime.Parse(datetime);
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        //Check if planet is back online (used for update command)
        public async Task<bool> PlayerOnline(int userId)
        {
            // The current war and the player's membership are looked up the same way as in
            // DownPlanet.
            int WarId = 0;
            bool isinwar = false;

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

                request = $"SELECT Count(*) FROM Joueurs WHERE War = {WarId} AND Id = {userId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        isinwar = reader.GetBoolean(0);
                    }
                }
            }

            if (isinwar)
            {
                using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
                connection.Open();

                SQLiteCommand command = connection.CreateCommand();

                // Only the main planet's cooldown (Planet 0) is cleared. No announcement or
                // Reservation row is created, unlike the expiry path in CheckDown.
                string request = $"DELETE FROM Cooldown WHERE UserId = {userId} AND Planet = 0;";
                command.CommandText = request;
                command.ExecuteNonQuery();

                // True means the player is in the current war and the delete ran, even when no
                // Cooldown row existed; false means nothing was touched.
                return true;
            }
            else
            {
                return false;
            }
        }

        //Check if planet is back on
        public async Task CheckDown(Discord.ITextChannel channel)
        {
            // Stays 0 when no war is in progress, and the Cooldown query below then looks for
            // WarId 0.
            int WarId = 0;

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
            }

            using SQLiteConnection connection2 = new SQLiteConnection("Data Source=cartographie.db;");
            connection2.Open();

            SQLiteCommand command2 = connection2.CreateCommand();
            string request2 = $"SELECT * FROM Cooldown WHERE WarId = {WarId};";
            command2.CommandText = request2;

            // All Cooldown rows of the war are copied into a list first, so the reader is closed
            // before the loop runs further statements on command2.
            List<Objects.Down> lst = new List<Objects.Down>();
            using (SQLiteDataReader reader = command2.ExecuteReader())
            {
                while (reader.Read())
                {
                    // SELECT * is read by position: 0 WarId, 1 UserId, 2 Planet, 3 UpDateTime, the
                    // columns DownPlanet fills. UserId comes out as a signed 64-bit value and is
                    // converted to ulong.
                    Objects.Down down = new Objects.Down(reader.GetInt32(0), Convert.ToUInt64(reader.GetInt64(1)), reader.GetInt32(2), reader.GetString(3));
                    lst.Add(down);
                }
            }
            // Rows whose deadline has not yet passed stay in Cooldown and are checked again on a
            // later call.
            foreach (Objects.Down down in lst)
            {
                // The deadline text written by DownPlanet is parsed in the current culture.
                DateTime date = DateTime.Parse(down.Datetime);
                // A row is handled only once its deadline has passed: a deadline of 22:00 is
                // skipped at 21:59 and announced by the first call after 22:00.
                if (DateTime.Now > date)
                {
                    Objects.User user = await Api.GetUserWithId(down.UserId);
                    string coords = "";
                    // The API's Planets array is indexed by the same planet number, with 0 being
                    // the main planet; its HQLevel appears as SB in the message.
                    Objects.Planet planet = user.Planets[down.Planet].ToObject<Objects.Planet>();

                    Discord.IUserMessage message;
                    if (down.Planet == 0)
                    {
                        request2 = $"SELECT Main FROM Coords WHERE UserId = {down.UserId};";
                        command2.CommandText = request2;

                        using (SQLiteDataReader reader = command2.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                coords = reader.GetString(0);
                            }
                        }

                        // The coordinate appears only when one has been recorded, giving either
                        // (coords | SB5) or just (SB5) after the planet name.
                        if (coords != "")
                        {
                            message = await channel.SendMessageAsync($"🟢 **{user.Name}**'s Main Planet ({coords} | SB{planet.HQLevel}) is no longer destroyed!");
                        }
                        else
                        {
                            message = await channel.SendMessageAsync($"🟢 **{user.Name}**'s Main Planet (SB{planet.HQLevel}) is no longer destroyed!");
                        }
                    }

                    else
                    {
                        request2 = $"SELECT C{down.Planet} FROM Coords WHERE UserId = {down.UserId};";
                        command2.CommandText = request2;

                        using (SQLiteDataReader reader = command2.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                coords = reader.GetString(0);
                            }
                        }

                        // Colony messages carry the colony number, such as Colony n°3, plus the
                        // coordinate only when it is recorded.
                        if (coords != "")
                        {
                            message = await channel.SendMessageAsync($"🟢 **{user.Name}**'s Colony n°{down.Planet} ({coords} | SB{planet.HQLevel}) is no longer destroyed!");
                        }
                        else
                        {
                            message = await channel.SendMessageAsync($"🟢 **{user.Name}**'s Colony n°{down.Planet} (SB{planet.HQLevel}) is no longer destroyed!");
                        }
                    }

                    // The message id becomes the Reservation key, with IsReserved 'false' and
                    // UserId 0 meaning nobody has claimed the planet; Reserve and GetReservation
                    // look the row up by this id.
                    request2 = $"INSERT INTO Reservation(MessageId, IsReserved, EnemieId, Planet, UserId) VALUES ({message.Id}, 'false', {down.UserId}, {down.Planet}, 0);";
                    command2.CommandText = request2;
                    command2.ExecuteNonQuery();

                    // The lock reaction is added to the announcement only after its Reservation
                    // row exists.
                    Discord.IEmote emote = new Discord.Emoji("🔒");
                    await message.AddReactionAsync(emote);

                    // Deleting the Cooldown row last keeps the planet from being announced again
                    // on the next call, and makes IsDown return false for it.
                    request2 = $"DELETE FROM Cooldown WHERE UserId = {down.UserId} AND Planet = {down.Planet};";
                    command2.CommandText = request2;
                    command2.ExecuteNonQuery();
                }
            }
        }

        //Reserve planet
        public async Task<Objects.Reservation> Reserve(ulong messageId, ulong userId)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            string request = $"SELECT Count(*) FROM Reservation WHERE MessageId = {messageId};";
            command.CommandText = request;

            bool messageok = false;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    messageok = reader.GetBoolean(0);
                }
            }

            // The planet is claimed only when the message has a Reservation row and nobody holds
            // it yet.
            if (messageok)
            {
                bool isReserved = false;
                request = $"SELECT IsReserved FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        isReserved = Convert.ToBoolean(reader.GetString(0));
                    }
                }

                // isReserved keeps the value read before this update and is what the method
                // returns. False means this call has just made the claim for userId; true means
                // someone already held it, and the UserId read below is that holder.
                if (!isReserved)
                {
                    request = $"UPDATE Reservation SET IsReserved = 'true' WHERE MessageId = {messageId};";
                    command.CommandText = request;
                    command.ExecuteNonQuery();

                    // Setting the flag and setting the holder are two separate statements.
                    // IsReserved looks only at UserId, while GetReservation reports both.
                    request = $"UPDATE Reservation SET UserId = {userId} WHERE MessageId = {messageId};";
                    command.CommandText = request;
                    command.ExecuteNonQuery();
                }

                // The remaining fields are read after the update, so UserId is the caller for a
                // fresh claim and the earlier holder otherwise.
                int planet = 0;
                request = $"SELECT Planet FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        planet = reader.GetInt16(0);
                    }
                }

                ulong enemieid = 0;
                request = $"SELECT EnemieId FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // EnemieId is the owner of the destroyed planet; it comes out as a signed
                        // 64-bit value and is converted to ulong.
                        enemieid = Convert.ToUInt64(reader.GetInt64(0));
                    }
                }

                ulong userid = 0;
                request = $"SELECT UserId FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        userid = Convert.ToUInt64(reader.GetInt64(0));
                    }
                }

                return new Objects.Reservation(isReserved, enemieid, planet, userid);
            }
            else
            {
                // With no Reservation row for the message, IsReserved is false and every id is 0;
                // an EnemieId of 0 is what sets this apart from a free planet.
                return new Objects.Reservation(false, 0, 0, 0);
            }
        }

        public async Task<bool> IsReserved(ulong userId, int planet)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // A planet counts as reserved only when a Reservation row exists for it and its UserId
            // is not 0. DeleteReservation resets UserId to 0, so a released reservation reads as
            // free.
            string request = $"SELECT Count(*) FROM Reservation WHERE EnemieId = {userId} AND Planet = {planet};";
            command.CommandText = request;

            bool isInReservation = false;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    isInReservation = reader.GetBoolean(0);
                }
            }

            if(isInReservation)
            {
                // If several rows match, only the first row's UserId is checked.
                request = $"SELECT UserId FROM Reservation WHERE EnemieId = {userId} AND Planet = {planet};";
                command.CommandText = request;

                ulong UserId = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        UserId = Convert.ToUInt64(reader.GetInt64(0));
                    }
                }

                if(UserId == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        //Get reservation from message ID
        public async Task<Objects.Reservation> GetReservation(ulong messageId, ulong userId)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // Reads the same fields as Reserve but changes nothing.
            string request = $"SELECT Count(*) FROM Reservation WHERE MessageId = {messageId};";
            command.CommandText = request;

            bool messageok = false;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    messageok = reader.GetBoolean(0);
                }
            }

            if (messageok)
            {
                bool isReserved = false;
                request = $"SELECT IsReserved FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        isReserved = Convert.ToBoolean(reader.GetString(0));
                    }
                }

                int planet = 0;
                request = $"SELECT Planet FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        planet = reader.GetInt16(0);
                    }
                }

                ulong enemieid = 0;
                request = $"SELECT EnemieId FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        enemieid = Convert.ToUInt64(reader.GetInt64(0));
                    }
                }

                ulong userid = 0;
                request = $"SELECT UserId FROM Reservation WHERE MessageId = {messageId};";
                command.CommandText = request;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        userid = Convert.ToUInt64(reader.GetInt64(0));
                    }
                }

                return new Objects.Reservation(isReserved, enemieid, planet, userid);
            }
            else
            {
                // For an unknown message it reports IsReserved true with the caller's own id,
                // unlike Reserve, which returns false and 0 in that case.
                return new Objects.Reservation(true, 0, 0, userId);
            }
        }

        //Remove reservation
        public async Task DeleteReservation(ulong messageId)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            // The row is kept and put back into the state CheckDown created, IsReserved 'false'
            // and UserId 0, so the same message can be reserved again.
            string request = $"UPDATE Reservation SET IsReserved = 'false' WHERE MessageId = {messageId};";
            command.CommandText = request;
            command.ExecuteNonQuery();

            request = $"UPDATE Reservation SET UserId = 0 WHERE MessageId = {messageId};";
            command.CommandText = request;
            command.ExecuteNonQuery();
        }

        //Get coords from an user ID
        public async Task<Objects.Coords> UserCoords(ulong userId)
        {
            // Returned as it is only if the SELECT below yields no row.
            Objects.Coords coords = new Objects.Coords();
            Objects.User user = await Api.GetUserWithId(userId);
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
                        int WarId = reader.GetInt32(0);
                    }
                }
            }

            using SQLiteConnection connection2 = new SQLiteConnection("Data Source=cartographie.db;");
            connection2.Open();

            SQLiteCommand command2 = connection2.CreateCommand();

            //Create new user if not in db
            string request2 = "";

            // As in AddCoord, a missing player gets a blank row first, so the SELECT below finds a
            // row and every slot comes back as an empty string.
            bool isincarto = await IsInCarto(userId.ToString());
            if (!isincarto)
            {
                request2 = $"INSERT INTO Coords(UserId, Nb_Planetes, Main, C1, C2, C3, C4, C5, C6, C7, C8, C9, C10, C11) VALUES ({userId}, {user.Planets.Length}, '', '', '', '', '', '', '', '', '', '', '', '');";
                command2.CommandText = request2;
                command2.ExecuteNonQuery();
            }

            request2 = $"SELECT Main, C1, C2, C3, C4, C5, C6, C7, C8, C9, C10, C11 FROM Coords WHERE UserId = {userId};";
            command2.CommandText = request2;

            using (SQLiteDataReader reader = command2.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Columns are passed in slot order, Main then C1 to C11; if several rows
                    // matched, the last one read would be kept.
                    coords = new Objects.Coords(userId, reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8), reader.GetString(9), reader.GetString(10), reader.GetString(11));
                }
            }

            return coords;
        }

        public async Task<bool> IsDown(int userId, int planet)
        {
            // A planet is down while its Cooldown row exists. CheckDown and PlayerOnline delete
            // that row when the planet comes back, and EndWar deletes all rows of the war.
            bool isdown = false;

            using SQLiteConnection connection = new SQLiteConnection("Data Source=cartographie.db;");
            connection.Open();

            SQLiteCommand command = connection.CreateCommand();

            //Verify if already down
            string request = $"SELECT Count(*) FROM Cooldown WHERE UserId = {userId} AND Planet = {planet}";
            command.CommandText = request;

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    isdown = reader.GetBoolean(0);
                }
            }

            return isdown;
        }
    }
}
