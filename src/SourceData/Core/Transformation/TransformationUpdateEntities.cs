using ElnoVel.SourceData.Transformation;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.Transformation
{
    public enum TransformationUpdateKind
    {
        Transformation = 0,
        MasterData = 1,
        SimpleReport = 2
    }

    public enum TransformationUpdateStatus
    {
        Queued = 0,
        Running = 1,
        Succeeded = 2,
        Failed = 3,
        Cancelled = 4
    }

    /// <summary>A queued refill of a target container: from the transformations that store into it, or (SimpleReport)
    /// from the report whose result it is. The worker runs it.</summary>
    public class TransformationUpdate
    {
        public Guid Id { get; set; }
        public TransformationUpdateKind Kind { get; set; }
        public int TargetDataContainerId { get; set; }
        public TransformationUpdateStatus Status { get; set; }
        public DateTime QueuedAt { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string Message { get; set; }
    }

    /// <summary>One line per transformation (or report) stored by an update, or one for its failure or cancel.</summary>
    public class TransformationUpdateLog
    {
        public int Id { get; set; }
        public Guid UpdateId { get; set; }
        public TransformationUpdateKind Kind { get; set; }
        public int TargetDataContainerId { get; set; }
        public int? TransformationId { get; set; }
        public bool Succeeded { get; set; }
        public int? RowCount { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class TransformationTargetTableUpdateCommand
    {
        public List<int> TargetDataContainerIds { get; set; } = new();
    }
}

namespace ElnoVel.SourceData.Data
{
    public partial class SourceDataDbContext
    {
        public DbSet<TransformationUpdate> TransformationUpdates => Set<TransformationUpdate>();
        public DbSet<TransformationUpdateLog> TransformationUpdateLogs => Set<TransformationUpdateLog>();
    }
}
