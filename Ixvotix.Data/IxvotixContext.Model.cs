/*
 * Builds the Entity Framework Core model for IxvotixDbContext in three steps. First, each entity
 * block sets its key, indexes, column lengths and types, optional columns, and the delete
 * behaviour of its relationships. Then a closing loop walks every entity type in the model. It
 * renames tables and Id columns and fills in column types for Guid, DateTime and TimeOnly
 * properties that have none yet. Because the blocks run before the loop, the loop sees everything
 * they set. A column type chosen in a block is never overwritten by the loop.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data.Models;

namespace Ixvotix.Data
{
    public partial class IxvotixDbContext
    {
        /// <summary>
        /// EF Core calls this when it builds the model. The entity blocks must come before the
        /// naming loop, because the loop reads the properties and column types they define.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<AiFinding>(entity =>
            {
                // Every entity names its key constraint PRIMARY, including the composite keys
                // further down, where the name covers the whole column set.
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Question).HasColumnType("text");
                entity.Property(e => e.Model).HasMaxLength(200);
                // Label is the only column here marked optional. Question and Model keep the
                // required-ness their CLR types give them.
                entity.Property(e => e.Label).HasMaxLength(200).IsRequired(false);
            });

            // Links a finding to a media item. The composite key allows each pair only once, so
            // adding the same media item to a finding a second time fails on insert.
            modelBuilder.Entity<AiFindingMediaItem>(entity =>
            {
                entity.HasKey(e => new { e.IdAiFinding, e.IdMediaItem }).HasName("PRIMARY");
                // The key starts with IdAiFinding, so this index is the one that covers searches
                // by tenant and media item.
                entity.HasIndex(e => new { e.IdTenant, e.IdMediaItem });
                entity.Property(e => e.Source).HasMaxLength(50).IsRequired(false);
                entity.Property(e => e.Reason).HasMaxLength(500).IsRequired(false);
                entity.Property(e => e.Model).HasMaxLength(200).IsRequired(false);
                // Deleting a finding deletes its link rows in the database. IdMediaItem gets no
                // relationship in this block, so no delete rule is declared for the media item
                // side here.
                entity.HasOne(d => d.Finding).WithMany(p => p.MediaItems)
                    .HasForeignKey(d => d.IdAiFinding)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // The key is a string of at most 24 characters, not a number. UserId does not start
            // with Id, so the closing loop leaves that column name unchanged.
            modelBuilder.Entity<AiSearchJob>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Index on user and finish time together, for looking up a user's jobs by
                // FinishedAt.
                entity.HasIndex(e => new { e.UserId, e.FinishedAt });
                entity.Property(e => e.Id).HasMaxLength(24);
                entity.Property(e => e.Query).HasColumnType("text");
                entity.Property(e => e.Language).HasMaxLength(8);
                entity.Property(e => e.Attempt).HasMaxLength(32).IsRequired(false);
                // Snapshot is an optional json column; Attempt is an optional string of up to 32
                // characters.
                entity.Property(e => e.Snapshot).HasColumnType("json").IsRequired(false);
            });

            // ApiKey, State, StateReason and Evaluation are optional. Name, Address, Interface,
            // Model and Profile only get length limits.
            modelBuilder.Entity<AiServer>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Name).HasMaxLength(200);
                entity.Property(e => e.Address).HasMaxLength(500);
                entity.Property(e => e.Interface).HasMaxLength(50);
                entity.Property(e => e.Model).HasMaxLength(200);
                entity.Property(e => e.ApiKey).HasColumnType("text").IsRequired(false);
                entity.Property(e => e.Profile).HasMaxLength(50);
                entity.Property(e => e.State).HasMaxLength(50).IsRequired(false);
                entity.Property(e => e.StateReason).HasColumnType("text").IsRequired(false);
                entity.Property(e => e.Evaluation).HasColumnType("json").IsRequired(false);
            });

            modelBuilder.Entity<AiServerTenant>(entity =>
            {
                // Join table between servers and tenants. The pair is the key, so a server is
                // linked to a given tenant at most once.
                entity.HasKey(e => new { e.IdAiServer, e.IdTenant }).HasName("PRIMARY");
                // Deleting the server removes its link rows in the database, and so does deleting
                // the tenant (next relationship). This differs from the ClientSetNull tenant links
                // used by most other entities.
                entity.HasOne(d => d.AiServer).WithMany(p => p.Tenants)
                    .HasForeignKey(d => d.IdAiServer)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(d => d.Tenant).WithMany(p => p.AiServerTenant)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<BaseOutputFolder>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Name).HasMaxLength(200);
                entity.Property(e => e.PersistenceAdapterType).HasMaxLength(50);
                entity.Property(e => e.PersistenceAdapterConfig).HasColumnType("text");
                // ClientSetNull puts no cascade action on the database constraint. EF nulls
                // IdConfig only on folders it is tracking, so while untracked folders still point
                // at a Config, the database refuses to delete that Config.
                entity.HasOne(d => d.IdConfigNavigation).WithMany(p => p.BaseOutputFolder)
                    .HasForeignKey(d => d.IdConfig)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<BlockedContent>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Allows one row per content hash per tenant. Blocking the same hash twice in one
                // tenant violates the unique index, while two tenants can each hold that hash.
                entity.HasIndex(e => new { e.IdTenant, e.ContentHash }).IsUnique();
                entity.Property(e => e.ContentHash).HasMaxLength(64);
                entity.Property(e => e.Name).HasMaxLength(500).IsRequired(false);
            });

            modelBuilder.Entity<Certificate>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Domains).HasMaxLength(1000);
                entity.Property(e => e.Provider).HasMaxLength(50);
                // Allows 254 characters, the same limit as User.Email below.
                entity.Property(e => e.Email).HasMaxLength(254).IsRequired(false);
                entity.Property(e => e.Pfx).HasColumnType("mediumblob").IsRequired(false);
                entity.Property(e => e.Thumbprint).HasMaxLength(128).IsRequired(false);
                entity.Property(e => e.Status).HasMaxLength(50).IsRequired(false);
                entity.Property(e => e.StatusMessage).HasColumnType("text").IsRequired(false);
                entity.Property(e => e.Log).HasColumnType("text").IsRequired(false);
            });

            // Config shares its key with the entity behind IdNavigation: Id is both primary key
            // and foreign key.
            modelBuilder.Entity<Config>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Id is never generated. It must be set to the principal's Id before insert, for
                // example the principal with Id 7 owns the Config with Id 7.
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.TimeZone).HasMaxLength(64).IsRequired(false);
                // Deleting that principal deletes its Config in the database. Because of the
                // shared key, there is at most one Config per principal.
                entity.HasOne(d => d.IdNavigation).WithOne(p => p.Config)
                    .HasForeignKey<Config>(d => d.Id)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<CoordinatorNode>(entity =>
            {
                // Keyed by Slot, which the caller chooses because it is never generated. Inserting
                // a second row with a Slot already in use fails on the primary key.
                entity.HasKey(e => e.Slot).HasName("PRIMARY");
                entity.Property(e => e.Slot).ValueGeneratedNever();
                entity.Property(e => e.Address).HasMaxLength(200);
                entity.Property(e => e.Instance).HasMaxLength(64);
            });

            modelBuilder.Entity<DamagedContent>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Same per-tenant uniqueness as BlockedContent. A second insert for a tenant and
                // hash already recorded fails, so a repeat report has to go through the existing
                // row.
                entity.HasIndex(e => new { e.IdTenant, e.ContentHash }).IsUnique();
                entity.Property(e => e.ContentHash).HasMaxLength(64);
                entity.Property(e => e.Name).HasMaxLength(500).IsRequired(false);
                entity.Property(e => e.Reason).HasColumnType("text").IsRequired(false);
            });

            modelBuilder.Entity<DataProtectionKey>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.FriendlyName).HasMaxLength(200).IsRequired(false);
                entity.Property(e => e.Xml).HasColumnType("text");
            });

            modelBuilder.Entity<Event>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.DisplayName).HasMaxLength(250);
                entity.Property(e => e.Name).HasMaxLength(50);
                entity.Property(e => e.TimeZone).HasMaxLength(64);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.Event)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // An Execution is the parent of Job, ExecutionLog and JournalEntry rows, which all
            // cascade from it below. Deleting one execution therefore deletes all of those rows in
            // the database.
            modelBuilder.Entity<Execution>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.ExecutionType).HasMaxLength(50);
                // A fixed-length column of exactly 36 characters, which may be null. RecoveryState
                // and RuleSnapshot are optional as well.
                entity.Property(e => e.OwnerToken).HasMaxLength(36).IsFixedLength().IsRequired(false);
                entity.Property(e => e.RecoveryState).HasMaxLength(50).IsRequired(false);
                entity.Property(e => e.RuleSnapshot).HasColumnType("json").IsRequired(false);
                // Deleting an ExecutionRequest does not remove its executions. With ClientSetNull,
                // the database refuses the delete while untracked executions still reference the
                // request.
                entity.HasOne(d => d.ExecutionRequest).WithMany(p => p.Execution)
                    .HasForeignKey(d => d.IdExecutionRequest)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.Execution)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<ExecutionEngine>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Each InstanceKey may appear on only one engine row, so registering the same key
                // again must update that row instead of inserting.
                entity.HasIndex(e => e.InstanceKey).IsUnique();
                entity.Property(e => e.Name).HasMaxLength(200).IsRequired(false);
                entity.Property(e => e.Host).HasMaxLength(255).IsRequired(false);
                entity.Property(e => e.ApiKey).HasMaxLength(255).IsRequired(false);
                entity.Property(e => e.Version).HasMaxLength(50).IsRequired(false);
                entity.Property(e => e.Cpu).HasMaxLength(255).IsRequired(false);
                entity.Property(e => e.OperatingSystem).HasMaxLength(255).IsRequired(false);
                entity.Property(e => e.Hardware).HasColumnType("json").IsRequired(false);
                entity.Property(e => e.SemanticState).HasMaxLength(50).IsRequired(false);
                entity.Property(e => e.SemanticReason).HasColumnType("text").IsRequired(false);
                entity.Property(e => e.SemanticModel).HasMaxLength(200).IsRequired(false);
                entity.Property(e => e.SemanticHardware).HasMaxLength(255).IsRequired(false);
                // When the property holds its CLR default on insert, EF leaves it out. The
                // database then fills it with a JSON array holding the single string
                // CPUExecutionProvider. The expression uses MySQL's json_array function and
                // _utf8mb4 charset introducer.
                entity.Property(e => e.ExecutionProviders).HasColumnType("json")
                    .HasDefaultValueSql("(json_array(_utf8mb4'CPUExecutionProvider'))");
                entity.Property(e => e.Mode).HasMaxLength(50).IsRequired(false);
            });

            modelBuilder.Entity<ExecutionEngineCapability>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Kind).HasMaxLength(50);
                entity.Property(e => e.Name).HasMaxLength(200);
                entity.Property(e => e.Version).HasMaxLength(50).IsRequired(false);
                // Capabilities belong to one engine. Deleting the engine deletes its capability
                // rows in the database.
                entity.HasOne(d => d.ExecutionEngine).WithMany(p => p.Capabilities)
                    .HasForeignKey(d => d.IdExecutionEngine)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<ExecutionLog>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Message).HasColumnType("text");
                entity.Property(e => e.MessageData).HasColumnType("json").IsRequired(false);
                // Log rows cascade with their execution, so they never outlive it in the database.
                entity.HasOne(d => d.IdExecutionNavigation).WithMany(p => p.ExecutionLog)
                    .HasForeignKey(d => d.IdExecution)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<ExecutionParticipant>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // ExecutionParticipant declares only this index and no relationship in this block,
                // so no delete rule for it comes from here.
                entity.HasIndex(e => new { e.IdExecution, e.IdTenant });
                entity.Property(e => e.Role).HasMaxLength(50);
                entity.Property(e => e.State).HasMaxLength(50);
                entity.Property(e => e.Message).HasColumnType("text").IsRequired(false);
            });

            modelBuilder.Entity<ExecutionRequest>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Lets a tenant's requests be filtered by Status without scanning other tenants'
                // rows.
                entity.HasIndex(e => new { e.IdTenant, e.Status });
                entity.Property(e => e.ExecutionType).HasMaxLength(50);
                entity.Property(e => e.ExecutionParameters).HasColumnType("json").IsRequired(false);
                entity.Property(e => e.Status).HasMaxLength(50);
                entity.Property(e => e.ScheduleKey).HasMaxLength(100).IsRequired(false);
                entity.Property(e => e.TimeZone).HasMaxLength(64).IsRequired(false);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.ExecutionRequest)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                // SetNull is a database action: deleting a user sets IdUser to null on their
                // requests and keeps the requests. IdUser therefore has to be nullable.
                entity.HasOne(d => d.IdUserNavigation).WithMany(p => p.ExecutionRequest)
                    .HasForeignKey(d => d.IdUser)
                    .OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity<ExecutionSchedule>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // ExecutionSchedule gets a tenant index and a length limit on ExecutionType, but
                // no relationship in this block.
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.ExecutionType).HasMaxLength(50);
            });

            modelBuilder.Entity<Invitation>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // TokenHash is unique across all tenants, not per tenant, so a lookup by hash
                // alone finds at most one invitation. The column holds up to 32 characters.
                entity.HasIndex(e => e.TokenHash).IsUnique();
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Role).HasMaxLength(50);
                entity.Property(e => e.TokenHash).HasMaxLength(32);
            });

            modelBuilder.Entity<Job>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.SubjectLocation).HasColumnType("text");
                entity.Property(e => e.SourceConfig).HasColumnType("json");
                entity.Property(e => e.UndoState).HasColumnType("json");
                // Uses the same varbinary(2048) type as every other Vector and FaceVector column
                // in this model. Because the type is set here, the closing loop leaves it alone.
                entity.Property(e => e.FaceVector).HasColumnType("varbinary(2048)");
                entity.Property(e => e.SourceIdentity).HasMaxLength(500);
                // Jobs cascade from their execution, and JobLog rows cascade from the job below.
                // Deleting an execution thus removes its jobs and their logs together.
                entity.HasOne(d => d.Execution).WithMany(p => p.Job)
                    .HasForeignKey(d => d.IdExecution)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.Job)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                // ResultingMediaItem has no Id prefix, so its column keeps this name. Deleting
                // that media item sets the column to null in the database and keeps the job.
                entity.HasOne(d => d.ResultingMediaItemNavigation).WithMany(p => p.Job)
                    .HasForeignKey(d => d.ResultingMediaItem)
                    .OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity<JobLog>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Message).HasColumnType("text");
                entity.Property(e => e.MessageData).HasColumnType("json");
                entity.HasOne(d => d.IdJobNavigation).WithMany(p => p.JobLog)
                    .HasForeignKey(d => d.IdJob)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<JobSourceConfig>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.AdapterType).HasMaxLength(50);
                entity.Property(e => e.AdapterConfig).HasColumnType("text");
                // Like BaseOutputFolder, a source config blocks the database delete of a Config it
                // still references unless EF has nulled its IdConfig first.
                entity.HasOne(d => d.IdConfigNavigation).WithMany(p => p.JobSourceConfig)
                    .HasForeignKey(d => d.IdConfig)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<JournalEntry>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.HasIndex(e => e.Token).IsUnique();
                // When Token is left at its CLR default on insert, EF omits it and the database's
                // uuid() fills it. The unique index rejects a repeated token.
                entity.Property(e => e.Token).HasMaxLength(36).IsFixedLength().HasDefaultValueSql("(uuid())");
                entity.Property(e => e.Operation).HasMaxLength(50);
                entity.Property(e => e.State).HasMaxLength(50);
                entity.Property(e => e.Details).HasColumnType("json");
                entity.HasOne(d => d.Execution).WithMany(p => p.JournalEntry)
                    .HasForeignKey(d => d.IdExecution)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<MediaItem>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Both tenant-led indexes are non-unique. Unlike BlockedContent, the same
                // ContentHash may appear on several media items of one tenant.
                entity.HasIndex(e => new { e.IdTenant, e.CreationDate });
                entity.HasIndex(e => new { e.IdTenant, e.ContentHash });
                entity.Property(e => e.Name).HasMaxLength(255);
                entity.Property(e => e.RelativeLocation).HasMaxLength(1024);
                // Inserting an item whose MediaType is left at its CLR default stores Image.
                entity.Property(e => e.MediaType).HasMaxLength(20).HasDefaultValue("Image");
                entity.Property(e => e.ContentHash).HasMaxLength(64);
                entity.Property(e => e.TimeZoneName).HasMaxLength(64);
                entity.Property(e => e.TimeSource).HasMaxLength(20);
                entity.Property(e => e.DeviceMake).HasMaxLength(100);
                entity.Property(e => e.DeviceModel).HasMaxLength(100);
                entity.Property(e => e.DeviceSerial).HasMaxLength(100);
                entity.Property(e => e.Codec).HasMaxLength(50);
                // FrameHashes is stored as a mediumblob. Since that column type is set here, the
                // loop adds no converter.
                entity.Property(e => e.FrameHashes).HasColumnType("mediumblob");
                // Deleting an event sets IdEvent to null on its media items in the database; the
                // items remain.
                entity.HasOne(d => d.IdEventNavigation).WithMany(p => p.MediaItem)
                    .HasForeignKey(d => d.IdEvent)
                    .OnDelete(DeleteBehavior.SetNull);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.MediaItem)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<MediaItemBaseOutputFolder>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.RelativeLocation).HasMaxLength(1024);
                // Rows cascade from both the output folder and the media item, so deleting either
                // removes the matching rows.
                entity.HasOne(d => d.BaseOutputFolder).WithMany(p => p.MediaItemBaseOutputFolder)
                    .HasForeignKey(d => d.IdBaseOutputFolder)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(d => d.MediaItem).WithMany(p => p.MediaItemBaseOutputFolder)
                    .HasForeignKey(d => d.IdMediaItem)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.MediaItemBaseOutputFolder)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<MediaItemDescription>(entity =>
            {
                // The media item's Id is the key, and the caller sets it because it is never
                // generated. This allows at most one description per media item. No relationship
                // is declared in this block.
                entity.HasKey(e => e.IdMediaItem).HasName("PRIMARY");
                entity.Property(e => e.IdMediaItem).ValueGeneratedNever();
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Description).HasColumnType("text");
                entity.Property(e => e.Model).HasMaxLength(200);
                entity.Property(e => e.Findings).HasColumnType("text");
                entity.Property(e => e.Vector).HasColumnType("varbinary(2048)");
                entity.Property(e => e.OverviewState).HasMaxLength(50);
            });

            modelBuilder.Entity<MediaItemEmbedding>(entity =>
            {
                // Several vectors per item and model are told apart by Position. For example, one
                // item under one model can have rows at Position 0, 1 and 2, and a repeat of all
                // three values fails.
                entity.HasKey(e => new { e.IdMediaItem, e.Model, e.Position }).HasName("PRIMARY");
                entity.HasIndex(e => new { e.IdTenant, e.Model });
                entity.Property(e => e.Model).HasMaxLength(100);
                entity.Property(e => e.Vector).HasColumnType("varbinary(2048)");
                // Deleting the media item deletes all its embeddings across every model.
                entity.HasOne(d => d.MediaItem).WithMany(p => p.MediaItemEmbedding)
                    .HasForeignKey(d => d.IdMediaItem)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<MediaItemFace>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // This index is not unique, so one media item can have many faces. The second
                // index finds a person's faces within a tenant.
                entity.HasIndex(e => e.IdMediaItem);
                entity.HasIndex(e => new { e.IdTenant, e.IdPerson });
                entity.Property(e => e.Vector).HasColumnType("varbinary(2048)");
            });

            modelBuilder.Entity<MediaItemFeature>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // The unique index on IdMediaItem limits each media item to one feature row, even
                // though the row has its own Id key.
                entity.HasIndex(e => e.IdMediaItem).IsUnique();
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Orientation).HasMaxLength(20);
                entity.Property(e => e.ColorCastChannel).HasMaxLength(20);
            });

            modelBuilder.Entity<MediaItemProblem>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Each problem Code can be recorded once per media item. Recording it again must
                // update the existing row, because a second insert fails.
                entity.HasIndex(e => new { e.IdMediaItem, e.Code }).IsUnique();
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Code).HasMaxLength(50);
            });

            modelBuilder.Entity<MediaItemSound>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Class).HasMaxLength(100);
                // Sound rows are deleted with their media item. There is no uniqueness rule, so an
                // item can carry several rows of the same Class.
                entity.HasOne(d => d.MediaItem).WithMany(p => p.MediaItemSound)
                    .HasForeignKey(d => d.IdMediaItem)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<MediaItemTag>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Each tag can be attached to a media item once. The link rows cascade from both
                // the media item and the tag, but not from the tenant.
                entity.HasIndex(e => new { e.IdMediaItem, e.IdTag }).IsUnique();
                entity.HasOne(d => d.MediaItem).WithMany(p => p.MediaItemTag)
                    .HasForeignKey(d => d.IdMediaItem)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.MediaItemTag)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                entity.HasOne(d => d.Tag).WithMany(p => p.MediaItemTag)
                    .HasForeignKey(d => d.IdTag)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<MediaItemThumbnail>(entity =>
            {
                // Shares the media item's key, which is never generated, so each media item has at
                // most one thumbnail. The thumbnail is deleted with the item through the
                // one-to-one relationship below.
                entity.HasKey(e => e.IdMediaItem).HasName("PRIMARY");
                entity.Property(e => e.IdMediaItem).ValueGeneratedNever();
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Image).HasColumnType("mediumblob");
                entity.HasOne(d => d.MediaItem).WithOne(p => p.MediaItemThumbnail)
                    .HasForeignKey<MediaItemThumbnail>(d => d.IdMediaItem)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<MediaItemTranscript>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.HasIndex(e => e.IdTenant);
                entity.Property(e => e.Text).HasColumnType("text");
                entity.Property(e => e.Language).HasMaxLength(16);
                entity.Property(e => e.Model).HasMaxLength(100);
                // Unlike descriptions and thumbnails, transcripts have their own Id, so one media
                // item can have several. All of them are deleted with the item.
                entity.HasOne(d => d.MediaItem).WithMany(p => p.MediaItemTranscript)
                    .HasForeignKey(d => d.IdMediaItem)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<PerformanceResult>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // PerformanceResult declares only an index on IdExecution in this block. It is not
                // among the rows that cascade from Execution here.
                entity.HasIndex(e => e.IdExecution);
                entity.Property(e => e.Profile).HasMaxLength(50);
                entity.Property(e => e.Hardware).HasColumnType("json");
                entity.Property(e => e.PreviousSettings).HasColumnType("json");
                entity.Property(e => e.Settings).HasColumnType("json");
            });

            modelBuilder.Entity<PerformanceTrial>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Trials are indexed by execution the same way. Hardware-free json Settings and a
                // text Reason complete the row.
                entity.HasIndex(e => e.IdExecution);
                entity.Property(e => e.Phase).HasMaxLength(20);
                entity.Property(e => e.Settings).HasColumnType("json");
                entity.Property(e => e.Status).HasMaxLength(20);
                entity.Property(e => e.Reason).HasColumnType("text");
            });

            modelBuilder.Entity<Person>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.DisplayName).HasMaxLength(200);
                entity.Property(e => e.Name).HasMaxLength(50);
                entity.Property(e => e.FaceVector).HasColumnType("varbinary(2048)");
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.Person)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<PersonMediaItem>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // A person is linked to a media item at most once. The link is deleted when either
                // the person or the media item is deleted.
                entity.HasIndex(e => new { e.IdMediaItem, e.IdPerson }).IsUnique();
                entity.HasOne(d => d.MediaItem).WithMany(p => p.PersonMediaItem)
                    .HasForeignKey(d => d.IdMediaItem)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.PersonMediaItem)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                entity.HasOne(d => d.Person).WithMany(p => p.PersonMediaItem)
                    .HasForeignKey(d => d.IdPerson)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<RuleSet>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Name).HasMaxLength(255);
                entity.Property(e => e.Rules).HasColumnType("json");
                // With ClientSetNull, an output folder still used by rule sets that EF isn't
                // tracking cannot be deleted in the database.
                entity.HasOne(d => d.BaseOutputFolder).WithMany(p => p.RuleSet)
                    .HasForeignKey(d => d.IdBaseOutputFolder)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.RuleSet)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<RuleSetTag>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.RuleSetTag)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                // RuleSetTag rows cascade from their rule set and their tag. Unlike MediaItemTag,
                // no unique index stops the same tag from appearing twice on one rule set.
                entity.HasOne(d => d.RuleSet).WithMany(p => p.RuleSetTag)
                    .HasForeignKey(d => d.IdRuleSet)
                    .OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(d => d.Tag).WithMany(p => p.RuleSetTag)
                    .HasForeignKey(d => d.IdTag)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<SchemaVersion>(entity =>
            {
                // The schema version number is itself the key, supplied by the caller, so each
                // version can be recorded once.
                entity.HasKey(e => e.Version).HasName("PRIMARY");
                entity.Property(e => e.Version).ValueGeneratedNever();
            });

            modelBuilder.Entity<ShareLink>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Same token rules as Invitation: up to 32 characters and unique across all
                // tenants. The second index lists a tenant's links per event.
                entity.HasIndex(e => e.TokenHash).IsUnique();
                entity.HasIndex(e => new { e.IdTenant, e.IdEvent });
                entity.Property(e => e.TokenHash).HasMaxLength(32);
            });

            modelBuilder.Entity<StorageCredential>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Name).HasMaxLength(200);
                entity.Property(e => e.CredentialType).HasMaxLength(50);
                entity.Property(e => e.Secret).HasColumnType("text");
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.StorageCredential)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // SystemLog has no tenant or execution relationship configured, so its rows are not
            // removed by any cascade declared here.
            modelBuilder.Entity<SystemLog>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Message).HasColumnType("text");
                entity.Property(e => e.MessageData).HasColumnType("json");
            });

            modelBuilder.Entity<SystemSetting>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Each setting Name exists once. Writing a setting that already exists must update
                // its row.
                entity.HasIndex(e => e.Name).IsUnique();
                entity.Property(e => e.Name).HasMaxLength(100);
                entity.Property(e => e.Value).HasColumnType("text");
            });

            modelBuilder.Entity<Tag>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Name).HasMaxLength(100);
                entity.Property(e => e.Description).HasMaxLength(500);
                entity.Property(e => e.Color).HasMaxLength(20);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.Tag)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<Tenant>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.Name).HasMaxLength(100);
                entity.Property(e => e.Description).HasMaxLength(500);
                // Owner has no Id prefix, so its column keeps the name Owner. Deleting the owning
                // user sets it to null in the database and keeps the tenant.
                entity.HasOne(d => d.OwnerNavigation).WithMany(p => p.Tenant)
                    .HasForeignKey(d => d.Owner)
                    .OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity<TenantRole>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // A user holds at most one role row per tenant.
                entity.HasIndex(e => new { e.IdUser, e.IdTenant }).IsUnique();
                entity.Property(e => e.Role).HasMaxLength(50);
                entity.HasOne(d => d.IdTenantNavigation).WithMany(p => p.TenantRole)
                    .HasForeignKey(d => d.IdTenant)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                // Deleting a user removes their role rows, while deleting a tenant that still has
                // untracked role rows is refused by the database.
                entity.HasOne(d => d.IdUserNavigation).WithMany(p => p.TenantRole)
                    .HasForeignKey(d => d.IdUser)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<User>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                // Usernames are unique and at most 50 characters.
                entity.HasIndex(e => e.Username).IsUnique();
                entity.Property(e => e.Username).HasMaxLength(50);
                entity.Property(e => e.Password).HasMaxLength(255);
                entity.Property(e => e.SecurityStamp).HasMaxLength(64);
                entity.Property(e => e.Firstname).HasMaxLength(50);
                entity.Property(e => e.Lastname).HasMaxLength(100);
                entity.Property(e => e.Email).HasMaxLength(254).IsRequired(false);
                entity.Property(e => e.TotpSecret).HasMaxLength(255);
            });

            modelBuilder.Entity<UserRecoveryCode>(entity =>
            {
                entity.HasKey(e => e.Id).HasName("PRIMARY");
                entity.Property(e => e.CodeHash).HasMaxLength(255);
                // Recovery codes are deleted with their user.
                entity.HasOne(d => d.IdUserNavigation).WithMany(p => p.UserRecoveryCode)
                    .HasForeignKey(d => d.IdUser)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Runs after every block above, so it sees the properties and column types they
            // configured. It also covers entity types EF added by convention.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // Each table is named after its CLR class, replacing EF's default of the DbSet
                // property name.
                entity.SetTableName(entity.ClrType.Name);
                foreach (var property in entity.GetProperties())
                {
                    // Id becomes ID, and Id followed by an upper-case letter becomes ID_ plus the
                    // rest, so IdTenant becomes ID_Tenant. The upper-case check leaves a name like
                    // Identity alone.
                    if (property.Name == "Id") property.SetColumnName("ID");
                    else if (property.Name.Length > 2 && property.Name.StartsWith("Id") && char.IsUpper(property.Name[2]))
                        property.SetColumnName("ID_" + property.Name[2..]);
                    // Nullable types are unwrapped first, so Guid? and DateTime? get the same
                    // mapping as Guid and DateTime.
                    var clr = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                    // A column type that is already set, such as json, text or varbinary(2048)
                    // above, wins. That property gets neither a new type nor a converter.
                    if (property.GetColumnType() is not null) continue;
                    // MySQL reads char(36) as text (OldGuids): Guids are stored as that text.
                    if (clr == typeof(Guid) && Provider == IxvotixDatabaseProvider.MySql)
                    {
                        property.SetColumnType("char(36)");
                        // GuidToStringConverter writes the 36-character hyphenated form, which
                        // exactly fills char(36). Only the MySQL provider takes this branch; other
                        // providers keep their own Guid mapping.
                        property.SetValueConverter(new Microsoft.EntityFrameworkCore.Storage.ValueConversion.GuidToStringConverter());
                    }
                    else if (clr == typeof(DateTime)) property.SetColumnType("datetime");
                    else if (clr == typeof(TimeOnly))
                    {
                        property.SetColumnType("time");
                        // TimeOnly values are stored in a time column and pass through the
                        // TimeOfDay converter on read and write.
                        property.SetValueConverter(TimeOfDay);
                    }
                }
            }

            // Called last, so it can override any setting above. Entity types it adds are not
            // renamed or retyped by the loop.
            OnModelCreatingPartial(modelBuilder);
        }
    }
}
