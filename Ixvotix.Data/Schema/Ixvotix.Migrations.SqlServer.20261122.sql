CREATE TABLE [SchemaVersion] (
    [Version] int NOT NULL,
    [AppliedAt] datetime2(0) NOT NULL,
    CONSTRAINT [PK_SchemaVersion] PRIMARY KEY ([Version])
);

CREATE TABLE [CoordinatorNode] (
    [Slot] int NOT NULL,
    [Address] nvarchar(200) NOT NULL,
    [Instance] nvarchar(64) NOT NULL,
    [LastSeen] datetime2(0) NOT NULL,
    CONSTRAINT [PK_CoordinatorNode] PRIMARY KEY ([Slot])
);

CREATE TABLE [AiSearchJob] (
    [ID] nvarchar(24) NOT NULL,
    [UserId] bigint NOT NULL,
    [TenantId] bigint NOT NULL,
    [Query] nvarchar(max) NOT NULL,
    [Language] nvarchar(8) NOT NULL,
    [Recheck] bit NOT NULL,
    [CreatedAt] datetime2(0) NOT NULL,
    [FinishedAt] datetime2(0) NULL,
    [StopRequested] bit NOT NULL,
    [Attempt] nvarchar(32) NULL,
    [LastSeen] datetime2(0) NULL,
    [Snapshot] nvarchar(max) NULL,
    CONSTRAINT [PK_AiSearchJob] PRIMARY KEY ([ID])
);

CREATE INDEX [IX_AiSearchJob_UserId_FinishedAt] ON [AiSearchJob] ([UserId], [FinishedAt]);

CREATE TRIGGER [trg_SchemaVersion_ixvotix] ON [SchemaVersion] AFTER INSERT, UPDATE AS SET NOCOUNT ON;

CREATE TRIGGER [trg_CoordinatorNode_ixvotix] ON [CoordinatorNode] AFTER INSERT, UPDATE AS SET NOCOUNT ON;

CREATE TRIGGER [trg_AiSearchJob_ixvotix] ON [AiSearchJob] AFTER INSERT, UPDATE AS SET NOCOUNT ON;
