CREATE TABLE Guerre(WarId INTEGER PRIMARY KEY AUTOINCREMENT, Enemies TEXT, InProgress TEXT, RegenTime INTEGER, AlliesStartPoints INTEGER, EnemiesStartPoints INTEGER, AlliesEndPoints INTEGER, EnemiesEndPoints INTEGER, WarStartAt TEXT, WarEndsAt TEXT, MessageId TEXT, DashboardId TEXT);
CREATE TABLE Joueurs(War INTEGER, Id INTEGER, Name TEXT, WarPointsStart INTEGER, WarPointsEnd INTEGER);
