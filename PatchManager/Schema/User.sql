-- Schema of the user database (User.mdb) that database updates run against.
CREATE TABLE [System] ([Id] INTEGER PRIMARY KEY, [Version] TEXT);
CREATE TABLE [Organizations] ([Id] INTEGER PRIMARY KEY, [Name] TEXT, [Code] TEXT);
