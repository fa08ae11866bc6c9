/*
 * EF Core entities for transformations, their optional groups and their ordered steps, with the
 * DbSets that expose them. Each step belongs to one transformation through TransformationId, and
 * removing a transformation removes its steps by cascade.
 */
using ElnoVel.SourceData.Transformation.DTOs;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ElnoVel.SourceData.Transformation
{
    public class DataTransformation
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? GroupId { get; set; }
        /// <summary>
        /// Position among all transformations; a new one gets the highest value plus one.
        /// </summary>
        public int Order { get; set; }
        /// <summary>
        /// Position within its group, 0 when in no group.
        /// </summary>
        public int OrderInGroup { get; set; }
        public string BackgroundColor { get; set; }
        public List<TransformationStep> Steps { get; set; } = new();
    }

    public class TransformationGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
    }

    /// <summary>One step: its type and its command's settings as JSON, in order (the Source step first).</summary>
    public class TransformationStep
    {
        public int Id { get; set; }
        public int TransformationId { get; set; }
        /// <summary>
        /// Kept 0-based and gapless when a step is removed.
        /// </summary>
        public int Order { get; set; }
        public TransformationStepType StepType { get; set; }
        /// <summary>
        /// The command's properties as JSON, without StepId.
        /// </summary>
        public string Settings { get; set; }
    }

    public class DataTransformationConfiguration : IEntityTypeConfiguration<DataTransformation>
    {
        public void Configure(EntityTypeBuilder<DataTransformation> builder) =>
            builder.HasMany(t => t.Steps).WithOne().HasForeignKey(s => s.TransformationId).OnDelete(DeleteBehavior.Cascade);
    }
}

namespace ElnoVel.SourceData.Data
{
    using ElnoVel.SourceData.Transformation;

    public partial class SourceDataDbContext
    {
        public DbSet<DataTransformation> Transformations => Set<DataTransformation>();
        public DbSet<TransformationGroup> TransformationGroups => Set<TransformationGroup>();
        public DbSet<TransformationStep> TransformationSteps => Set<TransformationStep>();
    }
}
