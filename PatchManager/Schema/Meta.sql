-- Schema of the meta database (Meta.mdb): report templates, their checksums and dictionaries.
CREATE TABLE [System] ([Id] INTEGER PRIMARY KEY, [Version] TEXT);
CREATE TABLE [InstalledTemplates] ([Id] INTEGER PRIMARY KEY, [Name] TEXT, [CheckSum] IMAGE);
CREATE TABLE [ReportTemplates] ([Id] INTEGER PRIMARY KEY, [TemplateName] TEXT, [Title] TEXT);
CREATE TABLE [ReportTemplateForms] ([Id] INTEGER PRIMARY KEY, [TemplateName] TEXT, [FormName] TEXT, [Content] IMAGE);
CREATE TABLE [ReportDictionary] ([Id] INTEGER PRIMARY KEY, [Code] TEXT, [Name] TEXT);
CREATE TABLE [Settings] ([Id] INTEGER PRIMARY KEY, [Name] TEXT, [Value] TEXT);
