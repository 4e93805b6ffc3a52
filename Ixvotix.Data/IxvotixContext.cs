/*
 * Exposes the application's stored entities through one Entity Framework Core context, from which
 * callers query them and save changes. The context takes its database provider and connection
 * settings from the options passed to its constructor. Each property below gives a queryable,
 * change-tracked set for one entity type. Changes made to entities from any of these sets are
 * written together when SaveChanges is called on the same instance.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data.Models;

namespace Ixvotix.Data
{
    public partial class IxvotixDbContext : DbContext
    {
        /// <summary>
        /// Options typed to this context go straight to the DbContext base, which reads the
        /// provider, connection string and other settings from them. An instance tracks the
        /// entities it loads and must not be used by several threads at once, so each unit of work
        /// needs its own instance.
        /// </summary>
        public IxvotixDbContext(DbContextOptions<IxvotixDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// The sets are virtual so that a derived class, such as a test double, can override them.
        /// EF Core finds each entity type through these properties and, unless it is configured
        /// otherwise, uses the property name as the table name.
        /// </summary>
        public virtual DbSet<BaseOutputFolder> BaseOutputFolder { get; set; }
        public virtual DbSet<Config> Config { get; set; }
        public virtual DbSet<Event> Event { get; set; }
        public virtual DbSet<Execution> Execution { get; set; }
        public virtual DbSet<ExecutionEngine> ExecutionEngine { get; set; }
        public virtual DbSet<ExecutionEngineCapability> ExecutionEngineCapability { get; set; }
        public virtual DbSet<ExecutionLog> ExecutionLog { get; set; }
        public virtual DbSet<ExecutionParticipant> ExecutionParticipant { get; set; }
        public virtual DbSet<ExecutionRequest> ExecutionRequest { get; set; }
        public virtual DbSet<Job> Job { get; set; }
        public virtual DbSet<JobLog> JobLog { get; set; }
        public virtual DbSet<JobSourceConfig> JobSourceConfig { get; set; }
        public virtual DbSet<JournalEntry> JournalEntry { get; set; }
        public virtual DbSet<PerformanceResult> PerformanceResult { get; set; }
        public virtual DbSet<PerformanceTrial> PerformanceTrial { get; set; }
        public virtual DbSet<Person> Person { get; set; }
        public virtual DbSet<PersonMediaItem> PersonMediaItem { get; set; }
        public virtual DbSet<MediaItem> MediaItem { get; set; }
        public virtual DbSet<MediaItemBaseOutputFolder> MediaItemBaseOutputFolder { get; set; }
        public virtual DbSet<MediaItemTag> MediaItemTag { get; set; }
        public virtual DbSet<MediaItemFeature> MediaItemFeature { get; set; }
        public virtual DbSet<MediaItemFace> MediaItemFace { get; set; }
        public virtual DbSet<MediaItemProblem> MediaItemProblem { get; set; }
        public virtual DbSet<BlockedContent> BlockedContent { get; set; }
        public virtual DbSet<DamagedContent> DamagedContent { get; set; }
        public virtual DbSet<RuleSet> RuleSet { get; set; }
        public virtual DbSet<RuleSetTag> RuleSetTag { get; set; }
        public virtual DbSet<StorageCredential> StorageCredential { get; set; }
        public virtual DbSet<SystemLog> SystemLog { get; set; }
        public virtual DbSet<UserRecoveryCode> UserRecoveryCode { get; set; }
        public virtual DbSet<DataProtectionKey> DataProtectionKey { get; set; }
        public virtual DbSet<MediaItemSound> MediaItemSound { get; set; }
        public virtual DbSet<MediaItemTranscript> MediaItemTranscript { get; set; }
        public virtual DbSet<Certificate> Certificate { get; set; }
        public virtual DbSet<SystemSetting> SystemSetting { get; set; }
        public virtual DbSet<Tag> Tag { get; set; }
        public virtual DbSet<Tenant> Tenant { get; set; }
        public virtual DbSet<MediaItemThumbnail> MediaItemThumbnail { get; set; }
        public virtual DbSet<ExecutionSchedule> ExecutionSchedule { get; set; }
        public virtual DbSet<Invitation> Invitation { get; set; }
        public virtual DbSet<ShareLink> ShareLink { get; set; }
        public virtual DbSet<TenantRole> TenantRole { get; set; }
        public virtual DbSet<User> User { get; set; }
        public virtual DbSet<MediaItemEmbedding> MediaItemEmbedding { get; set; }
        public virtual DbSet<AiServer> AiServer { get; set; }
        public virtual DbSet<AiServerTenant> AiServerTenant { get; set; }
        public virtual DbSet<AiFinding> AiFinding { get; set; }
        public virtual DbSet<AiFindingMediaItem> AiFindingMediaItem { get; set; }
        /// <summary>
        /// Adding, removing or renaming a set here changes the model that EF Core builds, so the
        /// database schema has to match it before the context is used against that database.
        /// </summary>
        public virtual DbSet<MediaItemDescription> MediaItemDescription { get; set; }
    }
}
