CREATE TABLE [AiFinding] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [Question] nvarchar(max) NOT NULL,
    [Model] nvarchar(200) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [LastUsed] datetime2(0) NOT NULL,
    [Label] nvarchar(200) NULL,
    [Score] float NOT NULL,
    [ScoreAt] datetime2(0) NULL,
    [Searches] int NOT NULL,
    [Starter] bit NOT NULL,
    [Position] int NULL,
    [Pinned] bit NOT NULL,
    [Hidden] bit NOT NULL,
    CONSTRAINT [PK_AiFinding] PRIMARY KEY ([ID])
);
GO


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
GO


CREATE TABLE [AiServer] (
    [ID] bigint NOT NULL IDENTITY,
    [Name] nvarchar(200) NOT NULL,
    [Address] nvarchar(500) NOT NULL,
    [Interface] nvarchar(50) NOT NULL,
    [Model] nvarchar(200) NOT NULL,
    [ApiKey] nvarchar(max) NULL,
    [IsEnabled] bit NOT NULL,
    [MaxConcurrent] int NOT NULL,
    [Profile] nvarchar(50) NOT NULL,
    [State] nvarchar(50) NULL,
    [StateReason] nvarchar(max) NULL,
    [CheckedAt] datetime2(0) NULL,
    [Evaluation] nvarchar(max) NULL,
    [EvaluatedAt] datetime2(0) NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_AiServer] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [BlockedContent] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ContentHash] varbinary(64) NOT NULL,
    [Name] nvarchar(500) NULL,
    [ID_User] bigint NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_BlockedContent] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [Certificate] (
    [ID] bigint NOT NULL IDENTITY,
    [Domains] nvarchar(1000) NOT NULL,
    [Provider] nvarchar(50) NOT NULL,
    [Email] nvarchar(254) NULL,
    [Pfx] varbinary(max) NULL,
    [Thumbprint] nvarchar(128) NULL,
    [NotBefore] datetime2(0) NULL,
    [NotAfter] datetime2(0) NULL,
    [IsActive] bit NOT NULL,
    [AutoRenew] bit NOT NULL,
    [Status] nvarchar(50) NULL,
    [StatusMessage] nvarchar(max) NULL,
    [Log] nvarchar(max) NULL,
    [RenewAfter] datetime2(0) NULL,
    [LastAttempt] datetime2(0) NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_Certificate] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [CoordinatorNode] (
    [Slot] int NOT NULL,
    [Address] nvarchar(200) NOT NULL,
    [Instance] nvarchar(64) NOT NULL,
    [LastSeen] datetime2(0) NOT NULL,
    CONSTRAINT [PK_CoordinatorNode] PRIMARY KEY ([Slot])
);
GO


CREATE TABLE [DamagedContent] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ContentHash] varbinary(64) NOT NULL,
    [Name] nvarchar(500) NULL,
    [Reason] nvarchar(max) NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_DamagedContent] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [DataProtectionKey] (
    [ID] bigint NOT NULL IDENTITY,
    [FriendlyName] nvarchar(200) NULL,
    [Xml] nvarchar(max) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_DataProtectionKey] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [ExecutionEngine] (
    [ID] bigint NOT NULL IDENTITY,
    [InstanceKey] uniqueidentifier NOT NULL,
    [Name] nvarchar(200) NULL,
    [Host] nvarchar(255) NULL,
    [ID_Tenant] bigint NULL,
    [ApiPort] int NULL,
    [ApiKey] nvarchar(255) NULL,
    [Version] nvarchar(50) NULL,
    [IsEnabled] bit NOT NULL,
    [IsDraining] bit NOT NULL,
    [IsRunning] bit NOT NULL,
    [StartedAt] datetime2(0) NULL,
    [LastSeen] datetime2(0) NULL,
    [MaxDetectionSize] int NULL,
    [DetectionSizeCheckedAt] datetime2(0) NULL,
    [Cpu] nvarchar(255) NULL,
    [LogicalCores] int NULL,
    [PhysicalCores] int NULL,
    [Memory] bigint NULL,
    [FreeDiskBytes] bigint NULL,
    [TotalDiskBytes] bigint NULL,
    [OperatingSystem] nvarchar(255) NULL,
    [Avx] bit NULL,
    [Avx2] bit NULL,
    [Hardware] nvarchar(max) NULL,
    [SemanticState] nvarchar(50) NULL,
    [SemanticReason] nvarchar(max) NULL,
    [SemanticModel] nvarchar(200) NULL,
    [SemanticSeconds] float NULL,
    [SemanticMemory] bigint NULL,
    [SemanticHardware] nvarchar(255) NULL,
    [SemanticCheckedAt] datetime2(0) NULL,
    [ParallelJobCount] int NOT NULL,
    [InferenceInstances] int NOT NULL,
    [InferenceThreads] int NULL,
    [ExecutionProviders] nvarchar(max) NOT NULL DEFAULT ((N'["CPUExecutionProvider"]')),
    [Mode] nvarchar(50) NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_ExecutionEngine] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [ExecutionParticipant] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Execution] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [ID_ExecutionEngine] bigint NULL,
    [Role] nvarchar(50) NOT NULL,
    [State] nvarchar(50) NOT NULL,
    [Token] uniqueidentifier NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [JoinedAt] datetime2(0) NULL,
    [LastSeen] datetime2(0) NULL,
    [LeftAt] datetime2(0) NULL,
    [JobsDone] int NOT NULL,
    [JobsFailed] int NOT NULL,
    [Message] nvarchar(max) NULL,
    CONSTRAINT [PK_ExecutionParticipant] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [ExecutionSchedule] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ExecutionType] nvarchar(50) NOT NULL,
    [Time] time(0) NOT NULL,
    [Weekdays] smallint NOT NULL,
    [IsEnabled] bit NOT NULL,
    [ID_ExecutionEngine] bigint NULL,
    [ID_User] bigint NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_ExecutionSchedule] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [Invitation] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [Role] nvarchar(50) NOT NULL,
    [TokenHash] varbinary(32) NOT NULL,
    [ID_CreatedBy] bigint NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [ExpiresAt] datetime2(0) NOT NULL,
    [UsedAt] datetime2(0) NULL,
    [ID_UsedBy] bigint NULL,
    CONSTRAINT [PK_Invitation] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [MediaItemDescription] (
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [Model] nvarchar(200) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [Findings] nvarchar(max) NULL,
    [Vector] varbinary(2048) NULL,
    [OverviewState] nvarchar(50) NULL,
    [Attempts] int NOT NULL,
    [OverviewAt] datetime2(0) NULL,
    CONSTRAINT [PK_MediaItemDescription] PRIMARY KEY ([ID_MediaItem])
);
GO


CREATE TABLE [MediaItemFace] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [FaceIndex] int NOT NULL,
    [BoxLeft] float NOT NULL,
    [BoxTop] float NOT NULL,
    [BoxWidth] float NOT NULL,
    [BoxHeight] float NOT NULL,
    [DetectionScore] float NOT NULL,
    [ID_Person] bigint NULL,
    [EyeBlink] float NULL,
    [EyesClosed] bit NULL,
    [Smile] float NULL,
    [Smiling] bit NULL,
    [MouthOpen] float NULL,
    [Yaw] float NULL,
    [Pitch] float NULL,
    [Roll] float NULL,
    [LookingAway] bit NULL,
    [Cropped] bit NOT NULL,
    [Sharpness] float NOT NULL,
    [Brightness] float NOT NULL,
    [Vector] varbinary(2048) NULL,
    [Cluster] int NULL,
    [Position] int NULL,
    [Track] int NULL,
    CONSTRAINT [PK_MediaItemFace] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [MediaItemFeature] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [AnalyzerVersion] smallint NOT NULL,
    [Width] int NOT NULL,
    [Height] int NOT NULL,
    [Orientation] nvarchar(20) NOT NULL,
    [Brightness] float NOT NULL,
    [Overexposed] float NOT NULL,
    [Underexposed] float NOT NULL,
    [Contrast] float NOT NULL,
    [Sharpness] float NOT NULL,
    [ColorCast] float NOT NULL,
    [ColorCastChannel] nvarchar(20) NOT NULL,
    [Uniform] bit NOT NULL,
    [Grayscale] bit NOT NULL,
    [FaceCount] int NOT NULL,
    [FaceDetectionSkipped] bit NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_MediaItemFeature] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [MediaItemProblem] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Code] nvarchar(50) NOT NULL,
    [Value] float NULL,
    [Acknowledged] bit NOT NULL,
    [AcknowledgedBy] bigint NULL,
    [AcknowledgedAt] datetime2(0) NULL,
    CONSTRAINT [PK_MediaItemProblem] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [PerformanceResult] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Execution] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [ID_ExecutionEngine] bigint NULL,
    [Profile] nvarchar(50) NOT NULL,
    [Hardware] nvarchar(max) NOT NULL,
    [PreviousSettings] nvarchar(max) NULL,
    [Settings] nvarchar(max) NULL,
    [SecondsPerImageBefore] float NOT NULL,
    [SecondsPerImage] float NOT NULL,
    [Recall] float NULL,
    [MemoryPeak] bigint NULL,
    [CpuAverage] float NULL,
    [Images] int NOT NULL,
    [Applied] bit NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_PerformanceResult] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [PerformanceTrial] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Execution] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Number] int NOT NULL,
    [Phase] nvarchar(20) NOT NULL,
    [Settings] nvarchar(max) NULL,
    [Images] int NOT NULL,
    [Seconds] float NOT NULL,
    [SecondsPerImage] float NULL,
    [CpuAverage] float NULL,
    [CpuPeak] float NULL,
    [MemoryPeak] bigint NULL,
    [MemoryAvailableMin] bigint NULL,
    [SwapGrowth] bigint NULL,
    [Faces] int NULL,
    [Recall] float NULL,
    [Similarity] float NULL,
    [Status] nvarchar(20) NOT NULL,
    [Reason] nvarchar(max) NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_PerformanceTrial] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [SchemaVersion] (
    [Version] int NOT NULL,
    [AppliedAt] datetime2(0) NOT NULL,
    CONSTRAINT [PK_SchemaVersion] PRIMARY KEY ([Version])
);
GO


CREATE TABLE [ShareLink] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_Event] bigint NOT NULL,
    [TokenHash] varbinary(32) NOT NULL,
    [ID_CreatedBy] bigint NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [ExpiresAt] datetime2(0) NOT NULL,
    [IsRevoked] bit NOT NULL,
    CONSTRAINT [PK_ShareLink] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [SystemLog] (
    [ID] bigint NOT NULL IDENTITY,
    [CreationTime] datetime2(0) NOT NULL,
    [Message] nvarchar(max) NOT NULL,
    [MessageData] nvarchar(max) NULL,
    CONSTRAINT [PK_SystemLog] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [SystemSetting] (
    [ID] bigint NOT NULL IDENTITY,
    [Name] nvarchar(100) NOT NULL,
    [Value] nvarchar(max) NULL,
    CONSTRAINT [PK_SystemSetting] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [User] (
    [ID] bigint NOT NULL IDENTITY,
    [Username] nvarchar(50) NOT NULL,
    [Password] nvarchar(255) NOT NULL,
    [SecurityStamp] nvarchar(64) NOT NULL,
    [Firstname] nvarchar(50) NOT NULL,
    [Lastname] nvarchar(100) NOT NULL,
    [Email] nvarchar(254) NULL,
    [IsIxvotixAdmin] bit NOT NULL,
    [TotpSecret] nvarchar(255) NULL,
    [TotpEnabledTime] datetime2(0) NULL,
    [TotpLastStep] bigint NULL,
    CONSTRAINT [PK_User] PRIMARY KEY ([ID])
);
GO


CREATE TABLE [AiFindingMediaItem] (
    [ID_AiFinding] bigint NOT NULL,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Answer] bit NOT NULL,
    [Source] nvarchar(50) NULL,
    [Reason] nvarchar(500) NULL,
    [Model] nvarchar(200) NULL,
    [ID_User] bigint NULL,
    [CheckedAt] datetime2(0) NOT NULL,
    CONSTRAINT [PK_AiFindingMediaItem] PRIMARY KEY ([ID_AiFinding], [ID_MediaItem]),
    CONSTRAINT [FK_AiFindingMediaItem_AiFinding_ID_AiFinding] FOREIGN KEY ([ID_AiFinding]) REFERENCES [AiFinding] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [ExecutionEngineCapability] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_ExecutionEngine] bigint NOT NULL,
    [Kind] nvarchar(50) NOT NULL,
    [Name] nvarchar(200) NOT NULL,
    [Version] nvarchar(50) NULL,
    [Available] bit NOT NULL,
    CONSTRAINT [PK_ExecutionEngineCapability] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_ExecutionEngineCapability_ExecutionEngine_ID_ExecutionEngine] FOREIGN KEY ([ID_ExecutionEngine]) REFERENCES [ExecutionEngine] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [Tenant] (
    [ID] bigint NOT NULL IDENTITY,
    [Owner] bigint NULL,
    [Name] nvarchar(100) NOT NULL,
    [Description] nvarchar(500) NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_Tenant] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_Tenant_User_Owner] FOREIGN KEY ([Owner]) REFERENCES [User] ([ID]) ON DELETE SET NULL
);
GO


CREATE TABLE [UserRecoveryCode] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_User] bigint NOT NULL,
    [CodeHash] nvarchar(255) NOT NULL,
    [UsedTime] datetime2(0) NULL,
    CONSTRAINT [PK_UserRecoveryCode] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_UserRecoveryCode_User_ID_User] FOREIGN KEY ([ID_User]) REFERENCES [User] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [AiServerTenant] (
    [ID_AiServer] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    CONSTRAINT [PK_AiServerTenant] PRIMARY KEY ([ID_AiServer], [ID_Tenant]),
    CONSTRAINT [FK_AiServerTenant_AiServer_ID_AiServer] FOREIGN KEY ([ID_AiServer]) REFERENCES [AiServer] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_AiServerTenant_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [Config] (
    [ID] bigint NOT NULL,
    [DetectionWidth] int NOT NULL,
    [DetectionHeight] int NOT NULL,
    [DetectionUseOriginalSize] bit NOT NULL,
    [ExtractGps] bit NOT NULL,
    [NightlyMaintenance] bit NOT NULL,
    [Thumbnails] bit NOT NULL,
    [AiBackground] bit NOT NULL,
    [AiBackgroundFrom] time(0) NULL,
    [AiBackgroundTo] time(0) NULL,
    [TimeZone] nvarchar(64) NULL,
    [SoundAnalysis] bit NOT NULL,
    [Transcription] bit NOT NULL,
    CONSTRAINT [PK_Config] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_Config_Tenant_ID] FOREIGN KEY ([ID]) REFERENCES [Tenant] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [Event] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [DisplayName] nvarchar(250) NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    [StartTime] datetime2(0) NOT NULL,
    [EndTime] datetime2(0) NOT NULL,
    [TimeZone] nvarchar(64) NOT NULL,
    CONSTRAINT [PK_Event] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_Event_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [ExecutionRequest] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_User] bigint NULL,
    [ID_Tenant] bigint NOT NULL,
    [ExecutionType] nvarchar(50) NOT NULL,
    [PlannedExecutionDate] datetime2(0) NOT NULL,
    [ExecutionParameters] nvarchar(max) NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [IsDisabled] bit NOT NULL,
    [Status] nvarchar(50) NOT NULL,
    [ID_Execution] bigint NULL,
    [ID_ExecutionEngine] bigint NULL,
    [ScheduleKey] nvarchar(100) NULL,
    [TimeZone] nvarchar(64) NULL,
    CONSTRAINT [PK_ExecutionRequest] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_ExecutionRequest_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID]),
    CONSTRAINT [FK_ExecutionRequest_User_ID_User] FOREIGN KEY ([ID_User]) REFERENCES [User] ([ID]) ON DELETE SET NULL
);
GO


CREATE TABLE [Person] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [DisplayName] nvarchar(200) NOT NULL,
    [Name] nvarchar(50) NULL,
    [FaceVector] varbinary(2048) NULL,
    CONSTRAINT [PK_Person] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_Person_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [StorageCredential] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [Name] nvarchar(200) NOT NULL,
    [CredentialType] nvarchar(50) NOT NULL,
    [Secret] nvarchar(max) NOT NULL,
    [ModifiedAt] datetime2(0) NOT NULL,
    CONSTRAINT [PK_StorageCredential] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_StorageCredential_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [Tag] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [Name] nvarchar(100) NOT NULL,
    [Description] nvarchar(500) NULL,
    [Color] nvarchar(20) NULL,
    CONSTRAINT [PK_Tag] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_Tag_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [TenantRole] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_User] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Role] nvarchar(50) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_TenantRole] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_TenantRole_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID]),
    CONSTRAINT [FK_TenantRole_User_ID_User] FOREIGN KEY ([ID_User]) REFERENCES [User] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [BaseOutputFolder] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Config] bigint NOT NULL,
    [Name] nvarchar(200) NOT NULL,
    [PersistenceAdapterType] nvarchar(50) NOT NULL,
    [PersistenceAdapterConfig] nvarchar(max) NOT NULL,
    CONSTRAINT [PK_BaseOutputFolder] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_BaseOutputFolder_Config_ID_Config] FOREIGN KEY ([ID_Config]) REFERENCES [Config] ([ID])
);
GO


CREATE TABLE [JobSourceConfig] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Config] bigint NOT NULL,
    [AdapterType] nvarchar(50) NULL,
    [AdapterConfig] nvarchar(max) NULL,
    [DeleteSourceFiles] bit NOT NULL,
    CONSTRAINT [PK_JobSourceConfig] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_JobSourceConfig_Config_ID_Config] FOREIGN KEY ([ID_Config]) REFERENCES [Config] ([ID])
);
GO


CREATE TABLE [MediaItem] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_Event] bigint NULL,
    [Name] nvarchar(255) NOT NULL,
    [RelativeLocation] nvarchar(1024) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [Latitude] float NULL,
    [Longitude] float NULL,
    [PerceptualHash] bigint NULL,
    [MediaType] nvarchar(20) NOT NULL DEFAULT N'Image',
    [ContentHash] varbinary(64) NULL,
    [CaptureTimeUtc] datetime2(0) NULL,
    [UtcOffset] int NULL,
    [TimeZoneName] nvarchar(64) NULL,
    [TimeSource] nvarchar(20) NULL,
    [TimeCorrection] int NOT NULL,
    [DeviceMake] nvarchar(100) NULL,
    [DeviceModel] nvarchar(100) NULL,
    [DeviceSerial] nvarchar(100) NULL,
    [GpsTimeUtc] datetime2(0) NULL,
    [ClockTimeUtc] datetime2(0) NULL,
    [Duration] int NULL,
    [FrameRate] float NULL,
    [Codec] nvarchar(50) NULL,
    [HasAudio] bit NULL,
    [Rotation] int NULL,
    [FrameHashes] varbinary(max) NULL,
    [IntensiveAnalysisTime] datetime2(0) NULL,
    [SoundAnalysisTime] datetime2(0) NULL,
    CONSTRAINT [PK_MediaItem] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_MediaItem_Event_ID_Event] FOREIGN KEY ([ID_Event]) REFERENCES [Event] ([ID]) ON DELETE SET NULL,
    CONSTRAINT [FK_MediaItem_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [Execution] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_ExecutionRequest] bigint NOT NULL,
    [ExecutionType] nvarchar(50) NOT NULL,
    [StartTime] datetime2(0) NOT NULL,
    [EndTime] datetime2(0) NULL,
    [IsPaused] bit NOT NULL,
    [DiscoveryComplete] bit NOT NULL,
    [RecoveryVersion] smallint NOT NULL,
    [OwnerToken] nchar(36) NULL,
    [CleanupComplete] bit NOT NULL,
    [RecoveryState] nvarchar(50) NULL,
    [RuleSnapshot] nvarchar(max) NULL,
    [ID_ExecutionEngine] bigint NULL,
    [Shared] bit NOT NULL,
    CONSTRAINT [PK_Execution] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_Execution_ExecutionRequest_ID_ExecutionRequest] FOREIGN KEY ([ID_ExecutionRequest]) REFERENCES [ExecutionRequest] ([ID]),
    CONSTRAINT [FK_Execution_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [RuleSet] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_BaseOutputFolder] bigint NOT NULL,
    [Name] nvarchar(255) NOT NULL,
    [Rules] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL,
    CONSTRAINT [PK_RuleSet] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_RuleSet_BaseOutputFolder_ID_BaseOutputFolder] FOREIGN KEY ([ID_BaseOutputFolder]) REFERENCES [BaseOutputFolder] ([ID]),
    CONSTRAINT [FK_RuleSet_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [MediaItemBaseOutputFolder] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_MediaItem] bigint NOT NULL,
    [ID_BaseOutputFolder] bigint NOT NULL,
    [RelativeLocation] nvarchar(1024) NOT NULL,
    [Present] bit NULL,
    [CheckedAt] datetime2(0) NULL,
    CONSTRAINT [PK_MediaItemBaseOutputFolder] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_MediaItemBaseOutputFolder_BaseOutputFolder_ID_BaseOutputFolder] FOREIGN KEY ([ID_BaseOutputFolder]) REFERENCES [BaseOutputFolder] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_MediaItemBaseOutputFolder_MediaItem_ID_MediaItem] FOREIGN KEY ([ID_MediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_MediaItemBaseOutputFolder_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [MediaItemEmbedding] (
    [ID_MediaItem] bigint NOT NULL,
    [Model] nvarchar(100) NOT NULL,
    [Position] int NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Vector] varbinary(2048) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_MediaItemEmbedding] PRIMARY KEY ([ID_MediaItem], [Model], [Position]),
    CONSTRAINT [FK_MediaItemEmbedding_MediaItem_ID_MediaItem] FOREIGN KEY ([ID_MediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [MediaItemSound] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Position] int NOT NULL,
    [Duration] int NOT NULL,
    [Class] nvarchar(100) NOT NULL,
    [Score] float NOT NULL,
    CONSTRAINT [PK_MediaItemSound] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_MediaItemSound_MediaItem_ID_MediaItem] FOREIGN KEY ([ID_MediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [MediaItemTag] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tag] bigint NOT NULL,
    CONSTRAINT [PK_MediaItemTag] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_MediaItemTag_MediaItem_ID_MediaItem] FOREIGN KEY ([ID_MediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_MediaItemTag_Tag_ID_Tag] FOREIGN KEY ([ID_Tag]) REFERENCES [Tag] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_MediaItemTag_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [MediaItemThumbnail] (
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Image] varbinary(max) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_MediaItemThumbnail] PRIMARY KEY ([ID_MediaItem]),
    CONSTRAINT [FK_MediaItemThumbnail_MediaItem_ID_MediaItem] FOREIGN KEY ([ID_MediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [MediaItemTranscript] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Tenant] bigint NOT NULL,
    [Position] int NOT NULL,
    [Duration] int NOT NULL,
    [Text] nvarchar(max) NOT NULL,
    [Language] nvarchar(16) NOT NULL,
    [Model] nvarchar(100) NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    CONSTRAINT [PK_MediaItemTranscript] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_MediaItemTranscript_MediaItem_ID_MediaItem] FOREIGN KEY ([ID_MediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [PersonMediaItem] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_MediaItem] bigint NOT NULL,
    [ID_Person] bigint NOT NULL,
    CONSTRAINT [PK_PersonMediaItem] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_PersonMediaItem_MediaItem_ID_MediaItem] FOREIGN KEY ([ID_MediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_PersonMediaItem_Person_ID_Person] FOREIGN KEY ([ID_Person]) REFERENCES [Person] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_PersonMediaItem_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [ExecutionLog] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Execution] bigint NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [Message] nvarchar(max) NOT NULL,
    [MessageData] nvarchar(max) NULL,
    CONSTRAINT [PK_ExecutionLog] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_ExecutionLog_Execution_ID_Execution] FOREIGN KEY ([ID_Execution]) REFERENCES [Execution] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [Job] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_Execution] bigint NOT NULL,
    [ResultingMediaItem] bigint NULL,
    [Status] smallint NOT NULL,
    [SubjectLocation] nvarchar(max) NOT NULL,
    [LastChangeTime] datetime2(0) NOT NULL,
    [StartTime] datetime2(0) NOT NULL,
    [EndTime] datetime2(0) NULL,
    [SourceConfig] nvarchar(max) NULL,
    [UndoState] nvarchar(max) NULL,
    [FaceVector] varbinary(2048) NULL,
    [SourceIdentity] nvarchar(500) NULL,
    [ID_ExecutionEngine] bigint NULL,
    [LeaseUntil] datetime2(0) NULL,
    CONSTRAINT [PK_Job] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_Job_Execution_ID_Execution] FOREIGN KEY ([ID_Execution]) REFERENCES [Execution] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_Job_MediaItem_ResultingMediaItem] FOREIGN KEY ([ResultingMediaItem]) REFERENCES [MediaItem] ([ID]) ON DELETE SET NULL,
    CONSTRAINT [FK_Job_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [JournalEntry] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_Execution] bigint NOT NULL,
    [ID_Job] bigint NULL,
    [Token] nchar(36) NOT NULL DEFAULT ((lower(convert(nchar(36), newid())))),
    [Operation] nvarchar(50) NOT NULL,
    [State] nvarchar(50) NOT NULL,
    [Details] nvarchar(max) NOT NULL,
    CONSTRAINT [PK_JournalEntry] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_JournalEntry_Execution_ID_Execution] FOREIGN KEY ([ID_Execution]) REFERENCES [Execution] ([ID]) ON DELETE CASCADE
);
GO


CREATE TABLE [RuleSetTag] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Tenant] bigint NOT NULL,
    [ID_RuleSet] bigint NOT NULL,
    [ID_Tag] bigint NOT NULL,
    CONSTRAINT [PK_RuleSetTag] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_RuleSetTag_RuleSet_ID_RuleSet] FOREIGN KEY ([ID_RuleSet]) REFERENCES [RuleSet] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_RuleSetTag_Tag_ID_Tag] FOREIGN KEY ([ID_Tag]) REFERENCES [Tag] ([ID]) ON DELETE CASCADE,
    CONSTRAINT [FK_RuleSetTag_Tenant_ID_Tenant] FOREIGN KEY ([ID_Tenant]) REFERENCES [Tenant] ([ID])
);
GO


CREATE TABLE [JobLog] (
    [ID] bigint NOT NULL IDENTITY,
    [ID_Job] bigint NOT NULL,
    [CreationDate] datetime2(0) NOT NULL,
    [Message] nvarchar(max) NOT NULL,
    [MessageData] nvarchar(max) NULL,
    CONSTRAINT [PK_JobLog] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_JobLog_Job_ID_Job] FOREIGN KEY ([ID_Job]) REFERENCES [Job] ([ID]) ON DELETE CASCADE
);
GO


CREATE INDEX [IX_AiFinding_ID_Tenant] ON [AiFinding] ([ID_Tenant]);
GO


CREATE INDEX [IX_AiFindingMediaItem_ID_Tenant_ID_MediaItem] ON [AiFindingMediaItem] ([ID_Tenant], [ID_MediaItem]);
GO


CREATE INDEX [IX_AiSearchJob_UserId_FinishedAt] ON [AiSearchJob] ([UserId], [FinishedAt]);
GO


CREATE INDEX [IX_AiServerTenant_ID_Tenant] ON [AiServerTenant] ([ID_Tenant]);
GO


CREATE INDEX [IX_BaseOutputFolder_ID_Config] ON [BaseOutputFolder] ([ID_Config]);
GO


CREATE UNIQUE INDEX [IX_BlockedContent_ID_Tenant_ContentHash] ON [BlockedContent] ([ID_Tenant], [ContentHash]);
GO


CREATE UNIQUE INDEX [IX_DamagedContent_ID_Tenant_ContentHash] ON [DamagedContent] ([ID_Tenant], [ContentHash]);
GO


CREATE INDEX [IX_Event_ID_Tenant] ON [Event] ([ID_Tenant]);
GO


CREATE INDEX [IX_Execution_ID_ExecutionRequest] ON [Execution] ([ID_ExecutionRequest]);
GO


CREATE INDEX [IX_Execution_ID_Tenant] ON [Execution] ([ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_ExecutionEngine_InstanceKey] ON [ExecutionEngine] ([InstanceKey]);
GO


CREATE INDEX [IX_ExecutionEngineCapability_ID_ExecutionEngine] ON [ExecutionEngineCapability] ([ID_ExecutionEngine]);
GO


CREATE INDEX [IX_ExecutionLog_ID_Execution] ON [ExecutionLog] ([ID_Execution]);
GO


CREATE INDEX [IX_ExecutionParticipant_ID_Execution_ID_Tenant] ON [ExecutionParticipant] ([ID_Execution], [ID_Tenant]);
GO


CREATE INDEX [IX_ExecutionRequest_ID_Tenant_Status] ON [ExecutionRequest] ([ID_Tenant], [Status]);
GO


CREATE INDEX [IX_ExecutionRequest_ID_User] ON [ExecutionRequest] ([ID_User]);
GO


CREATE INDEX [IX_ExecutionSchedule_ID_Tenant] ON [ExecutionSchedule] ([ID_Tenant]);
GO


CREATE INDEX [IX_Invitation_ID_Tenant] ON [Invitation] ([ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_Invitation_TokenHash] ON [Invitation] ([TokenHash]);
GO


CREATE INDEX [IX_Job_ID_Execution] ON [Job] ([ID_Execution]);
GO


CREATE INDEX [IX_Job_ID_Tenant] ON [Job] ([ID_Tenant]);
GO


CREATE INDEX [IX_Job_ResultingMediaItem] ON [Job] ([ResultingMediaItem]);
GO


CREATE INDEX [IX_JobLog_ID_Job] ON [JobLog] ([ID_Job]);
GO


CREATE INDEX [IX_JobSourceConfig_ID_Config] ON [JobSourceConfig] ([ID_Config]);
GO


CREATE INDEX [IX_JournalEntry_ID_Execution] ON [JournalEntry] ([ID_Execution]);
GO


CREATE UNIQUE INDEX [IX_JournalEntry_Token] ON [JournalEntry] ([Token]);
GO


CREATE INDEX [IX_MediaItem_ID_Event] ON [MediaItem] ([ID_Event]);
GO


CREATE INDEX [IX_MediaItem_ID_Tenant_ContentHash] ON [MediaItem] ([ID_Tenant], [ContentHash]);
GO


CREATE INDEX [IX_MediaItem_ID_Tenant_CreationDate] ON [MediaItem] ([ID_Tenant], [CreationDate]);
GO


CREATE INDEX [IX_MediaItemBaseOutputFolder_ID_BaseOutputFolder] ON [MediaItemBaseOutputFolder] ([ID_BaseOutputFolder]);
GO


CREATE INDEX [IX_MediaItemBaseOutputFolder_ID_MediaItem] ON [MediaItemBaseOutputFolder] ([ID_MediaItem]);
GO


CREATE INDEX [IX_MediaItemBaseOutputFolder_ID_Tenant] ON [MediaItemBaseOutputFolder] ([ID_Tenant]);
GO


CREATE INDEX [IX_MediaItemDescription_ID_Tenant] ON [MediaItemDescription] ([ID_Tenant]);
GO


CREATE INDEX [IX_MediaItemEmbedding_ID_Tenant_Model] ON [MediaItemEmbedding] ([ID_Tenant], [Model]);
GO


CREATE INDEX [IX_MediaItemFace_ID_MediaItem] ON [MediaItemFace] ([ID_MediaItem]);
GO


CREATE INDEX [IX_MediaItemFace_ID_Tenant_ID_Person] ON [MediaItemFace] ([ID_Tenant], [ID_Person]);
GO


CREATE UNIQUE INDEX [IX_MediaItemFeature_ID_MediaItem] ON [MediaItemFeature] ([ID_MediaItem]);
GO


CREATE INDEX [IX_MediaItemFeature_ID_Tenant] ON [MediaItemFeature] ([ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_MediaItemProblem_ID_MediaItem_Code] ON [MediaItemProblem] ([ID_MediaItem], [Code]);
GO


CREATE INDEX [IX_MediaItemProblem_ID_Tenant] ON [MediaItemProblem] ([ID_Tenant]);
GO


CREATE INDEX [IX_MediaItemSound_ID_MediaItem] ON [MediaItemSound] ([ID_MediaItem]);
GO


CREATE INDEX [IX_MediaItemSound_ID_Tenant] ON [MediaItemSound] ([ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_MediaItemTag_ID_MediaItem_ID_Tag] ON [MediaItemTag] ([ID_MediaItem], [ID_Tag]);
GO


CREATE INDEX [IX_MediaItemTag_ID_Tag] ON [MediaItemTag] ([ID_Tag]);
GO


CREATE INDEX [IX_MediaItemTag_ID_Tenant] ON [MediaItemTag] ([ID_Tenant]);
GO


CREATE INDEX [IX_MediaItemThumbnail_ID_Tenant] ON [MediaItemThumbnail] ([ID_Tenant]);
GO


CREATE INDEX [IX_MediaItemTranscript_ID_MediaItem] ON [MediaItemTranscript] ([ID_MediaItem]);
GO


CREATE INDEX [IX_MediaItemTranscript_ID_Tenant] ON [MediaItemTranscript] ([ID_Tenant]);
GO


CREATE INDEX [IX_PerformanceResult_ID_Execution] ON [PerformanceResult] ([ID_Execution]);
GO


CREATE INDEX [IX_PerformanceTrial_ID_Execution] ON [PerformanceTrial] ([ID_Execution]);
GO


CREATE INDEX [IX_Person_ID_Tenant] ON [Person] ([ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_PersonMediaItem_ID_MediaItem_ID_Person] ON [PersonMediaItem] ([ID_MediaItem], [ID_Person]);
GO


CREATE INDEX [IX_PersonMediaItem_ID_Person] ON [PersonMediaItem] ([ID_Person]);
GO


CREATE INDEX [IX_PersonMediaItem_ID_Tenant] ON [PersonMediaItem] ([ID_Tenant]);
GO


CREATE INDEX [IX_RuleSet_ID_BaseOutputFolder] ON [RuleSet] ([ID_BaseOutputFolder]);
GO


CREATE INDEX [IX_RuleSet_ID_Tenant] ON [RuleSet] ([ID_Tenant]);
GO


CREATE INDEX [IX_RuleSetTag_ID_RuleSet] ON [RuleSetTag] ([ID_RuleSet]);
GO


CREATE INDEX [IX_RuleSetTag_ID_Tag] ON [RuleSetTag] ([ID_Tag]);
GO


CREATE INDEX [IX_RuleSetTag_ID_Tenant] ON [RuleSetTag] ([ID_Tenant]);
GO


CREATE INDEX [IX_ShareLink_ID_Tenant_ID_Event] ON [ShareLink] ([ID_Tenant], [ID_Event]);
GO


CREATE UNIQUE INDEX [IX_ShareLink_TokenHash] ON [ShareLink] ([TokenHash]);
GO


CREATE INDEX [IX_StorageCredential_ID_Tenant] ON [StorageCredential] ([ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_SystemSetting_Name] ON [SystemSetting] ([Name]);
GO


CREATE INDEX [IX_Tag_ID_Tenant] ON [Tag] ([ID_Tenant]);
GO


CREATE INDEX [IX_Tenant_Owner] ON [Tenant] ([Owner]);
GO


CREATE INDEX [IX_TenantRole_ID_Tenant] ON [TenantRole] ([ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_TenantRole_ID_User_ID_Tenant] ON [TenantRole] ([ID_User], [ID_Tenant]);
GO


CREATE UNIQUE INDEX [IX_User_Username] ON [User] ([Username]);
GO


CREATE INDEX [IX_UserRecoveryCode_ID_User] ON [UserRecoveryCode] ([ID_User]);
GO

CREATE TRIGGER [trg_AiFinding_ixvotix] ON [AiFinding] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_AiFindingMediaItem_ixvotix] ON [AiFindingMediaItem] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_AiSearchJob_ixvotix] ON [AiSearchJob] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_AiServer_ixvotix] ON [AiServer] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_AiServerTenant_ixvotix] ON [AiServerTenant] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_BaseOutputFolder_ixvotix] ON [BaseOutputFolder] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_BlockedContent_ixvotix] ON [BlockedContent] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Certificate_ixvotix] ON [Certificate] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Config_ixvotix] ON [Config] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_CoordinatorNode_ixvotix] ON [CoordinatorNode] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_DamagedContent_ixvotix] ON [DamagedContent] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_DataProtectionKey_ixvotix] ON [DataProtectionKey] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Event_ixvotix] ON [Event] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Execution_ixvotix] ON [Execution] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_ExecutionEngine_ixvotix] ON [ExecutionEngine] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_ExecutionEngineCapability_ixvotix] ON [ExecutionEngineCapability] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_ExecutionLog_ixvotix] ON [ExecutionLog] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_ExecutionParticipant_ixvotix] ON [ExecutionParticipant] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_ExecutionRequest_ixvotix] ON [ExecutionRequest] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_ExecutionSchedule_ixvotix] ON [ExecutionSchedule] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Invitation_ixvotix] ON [Invitation] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Job_ixvotix] ON [Job] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_JobLog_ixvotix] ON [JobLog] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_JobSourceConfig_ixvotix] ON [JobSourceConfig] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_JournalEntry_ixvotix] ON [JournalEntry] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItem_ixvotix] ON [MediaItem] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemBaseOutputFolder_ixvotix] ON [MediaItemBaseOutputFolder] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemDescription_ixvotix] ON [MediaItemDescription] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemEmbedding_ixvotix] ON [MediaItemEmbedding] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemFace_ixvotix] ON [MediaItemFace] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemFeature_ixvotix] ON [MediaItemFeature] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemProblem_ixvotix] ON [MediaItemProblem] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemSound_ixvotix] ON [MediaItemSound] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemTag_ixvotix] ON [MediaItemTag] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemThumbnail_ixvotix] ON [MediaItemThumbnail] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_MediaItemTranscript_ixvotix] ON [MediaItemTranscript] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_PerformanceResult_ixvotix] ON [PerformanceResult] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_PerformanceTrial_ixvotix] ON [PerformanceTrial] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Person_ixvotix] ON [Person] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_PersonMediaItem_ixvotix] ON [PersonMediaItem] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_RuleSet_ixvotix] ON [RuleSet] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_RuleSetTag_ixvotix] ON [RuleSetTag] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_SchemaVersion_ixvotix] ON [SchemaVersion] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_ShareLink_ixvotix] ON [ShareLink] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_StorageCredential_ixvotix] ON [StorageCredential] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_SystemLog_ixvotix] ON [SystemLog] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_SystemSetting_ixvotix] ON [SystemSetting] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Tag_ixvotix] ON [Tag] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_Tenant_ixvotix] ON [Tenant] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_TenantRole_ixvotix] ON [TenantRole] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_User_ixvotix] ON [User] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

CREATE TRIGGER [trg_UserRecoveryCode_ixvotix] ON [UserRecoveryCode] AFTER INSERT, UPDATE AS SET NOCOUNT ON
GO

