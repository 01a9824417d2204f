-- The table DatabaseNotificationSender writes (columns of Models/NotificationTable.cs).
CREATE TABLE [dbo].[Zenlerel_Notification] (
    [Id]           BIGINT         IDENTITY (1, 1) NOT NULL PRIMARY KEY,
    [TimestampUtc] DATETIME2      NOT NULL,
    [Recipients]   NVARCHAR (MAX) NULL,
    [ClientSystem] NVARCHAR (256) NULL,
    [SystemType]   INT            NOT NULL,
    [Status]       INT            NOT NULL,
    [Subject]      NVARCHAR (512) NULL,
    [TemplateName] NVARCHAR (256) NULL,
    [Data]         NVARCHAR (MAX) NULL,
    [SentUtc]      DATETIME2      NULL,
    [SendError]    NVARCHAR (MAX) NULL
);
