/*
 * Plain data classes shared by the API client and the rest of the program, with no logic beyond
 * constructors and property setters. Newtonsoft.Json fills User and Alliance from API replies,
 * matching JSON field names to property names without regard to case. The nested planets, emblem
 * and members of those replies stay as untyped JObjects. The remaining classes hold rows of the
 * local databases, and several offer both an empty constructor for assigning properties one by one
 * and a positional constructor.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Objects
{
    //Galaxy Life player (API Users/get and Users/name)
    public class User
    {
        /// <summary>
        /// Unsigned 64-bit, matching the ulong id passed to GetUserWithId and the UserId fields of
        /// the row classes below.
        /// </summary>
        public ulong Id { get; set; }
        public string Name { get; set; }
        public string Avatar { get; set; }
        /// <summary>
        /// A string, like Alliance.Id, so the two compare directly without conversion.
        /// </summary>
        public string AllianceId { get; set; }
        /// <summary>
        /// Each planet stays an untyped JSON object. A reply that omits the field leaves the array
        /// null rather than empty.
        /// </summary>
        public JObject[] Planets { get; set; }
    }

    //Planet of a player
    public class Planet
    {
        public int HQLevel { get; set; }
    }

    //Galaxy Life alliance (API Alliances/get)
    public class Alliance
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds the raw JSON emblem, not an instance of the Emblem class below; only the names
        /// coincide.
        /// </summary>
        public JObject Emblem { get; set; }
        public int WarPoints { get; set; }
        public int WarsWon { get; set; }
        public int WarsLost { get; set; }
        public bool InWar { get; set; }
        public string OpponentAllianceId { get; set; }
        /// <summary>
        /// Raw JSON per member. Like Planets, it is null rather than empty when the reply omits it.
        /// </summary>
        public JObject[] Members { get; set; }
    }

    //Member of an alliance
    public class AllianceUser
    {
        public ulong Id { get; set; }
        public string Name { get; set; }
        public string Avatar { get; set; }
        public int Level { get; set; }
        public int AllianceRole { get; set; }
        public int TotalWarPoints { get; set; }
    }

    //Flag of an alliance
    public class Emblem
    {
        public int Shape { get; set; }
        public int Pattern { get; set; }
        public int Icon { get; set; }
    }

    //Reservation of a planet (cartographie.db)
    public class Reservation
    {
        public bool IsReserved { get; set; }
        public ulong EnemieId { get; set; }
        public int Planet { get; set; }
        public ulong UserId { get; set; }

        /// <summary>
        /// This is the only constructor, so every Reservation needs all four values, in this order.
        /// </summary>
        public Reservation(bool isReserved, ulong enemieId, int planet, ulong userId)
        {
            IsReserved = isReserved;
            EnemieId = enemieId;
            Planet = planet;
            UserId = userId;
        }
    }

    //Destroyed planet (cartographie.db Cooldown)
    public class Down
    {
        public ulong UserId { get; set; }
        public int Planet { get; set; }
        /// <summary>
        /// Kept as text rather than DateTime, so any comparison or arithmetic must parse the string
        /// first.
        /// </summary>
        public string Datetime { get; set; }

        public Down(int warId, ulong userId, int planet, string datetime)
        {
            UserId = userId;
            Planet = planet;
            Datetime = datetime;
        }
    }

    //Coordinates of a player's planets (cartographie.db Coords)
    public class Coords
    {
        public ulong UserId { get; set; }
        /// <summary>
        /// Twelve coordinate slots per player, Main plus C1 to C11, each null until set.
        /// </summary>
        public string Main { get; set; }
        public string C1 { get; set; }
        public string C2 { get; set; }
        public string C3 { get; set; }
        public string C4 { get; set; }
        public string C5 { get; set; }
        public string C6 { get; set; }
        public string C7 { get; set; }
        public string C8 { get; set; }
        public string C9 { get; set; }
        public string C10 { get; set; }
        public string C11 { get; set; }

        /// <summary>
        /// The empty constructor lets a row be created first and its properties assigned one by
        /// one.
        /// </summary>
        public Coords() { }

        /// <summary>
        /// Arguments go to Main, then C1 through C11 in order, so swapping two arguments moves
        /// planets between slots.
        /// </summary>
        public Coords(ulong userId, string main, string c1, string c2, string c3, string c4, string c5, string c6, string c7, string c8, string c9, string c10, string c11)
        {
            UserId = userId;
            Main = main;
            C1 = c1;
            C2 = c2;
            C3 = c3;
            C4 = c4;
            C5 = c5;
            C6 = c6;
            C7 = c7;
            C8 = c8;
            C9 = c9;
            C10 = c10;
            C11 = c11;
        }
    }

    //Target list (targetlist.db Lists)
    public class TargetList
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public TargetList() { }

        public TargetList(int id, string name, ulong messageId)
        {
            Id = id;
            Name = name;
        }
    }

    //Alliance of a target list (targetlist.db Alliances)
    public class Target
    {
        /// <summary>
        /// A string, the same type as Alliance.Id.
        /// </summary>
        public string Id { get; set; }

        public Target(string id, int wons, int losts)
        {
            Id = id;
        }
    }

    //War (journal.db Guerre)
    public class War
    {
        public int Id { get; set; }
        public string Enemies { get; set; }
        public int AlliesStartPoints { get; set; }
        public int EnemiesStartPoints { get; set; }
        /// <summary>
        /// Start and end are DateTime values, unlike Down.Datetime, which stays a string.
        /// </summary>
        public DateTime WarStartAt { get; set; }
        public DateTime WarEndsAt { get; set; }

        public War() { }

        public War(int id, string enemies, string inProgress, int alliesStartPoints, int enemiesStartPoints, int alliesEndPoints, int enemiesEndPoints, DateTime warStartAt, DateTime warEndsAt)
        {
            Id = id;
            Enemies = enemies;
            AlliesStartPoints = alliesStartPoints;
            EnemiesStartPoints = enemiesStartPoints;
            WarStartAt = warStartAt;
            WarEndsAt = warEndsAt;
        }
    }

    //Start points of a war (journal.db Guerre)
    public class WarPoints
    {
        public WarPoints() { }

        public WarPoints(int alliesStartPoints, int enemiesStartPoints) { }
    }

    //Player of a war (journal.db Joueurs)
    public class WarPlayer
    {
        public string Name { get; set; }

        public WarPlayer() { }

        public WarPlayer(int id, string name, int warPointsStart, int warPointsEnd)
        {
            Name = name;
        }
    }
}
