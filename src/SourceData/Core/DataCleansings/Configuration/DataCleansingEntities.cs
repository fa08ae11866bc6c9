using ElnoVel.SourceData.DataCleansings.Execution;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.DataCleansings.Configuration
{
    /// <summary>A named set of properties checked on the rows of a container with the DataCleansing operation.</summary>
    public class DataCleansing
    {
        public int Id { get; set; }
        public int DataContainerId { get; set; }
        public string Name { get; set; }
        public List<DataCleansingProperty> Properties { get; set; } = new();
    }

    /// <summary>A column, the SQL condition its rows must meet, and the rules that propose a corrected value.</summary>
    public class DataCleansingProperty
    {
        public int Id { get; set; }
        public int DataCleansingId { get; set; }
        public string ColumnName { get; set; }
        public string Check { get; set; }
        public List<DataCleansingRule> Rules { get; set; } = new();
    }

    /// <summary>An SQL expression over the row's columns whose value is proposed for the property's column.</summary>
    public class DataCleansingRule
    {
        public int Id { get; set; }
        public int DataCleansingPropertyId { get; set; }
        public string Name { get; set; }
        public string Expression { get; set; }
    }

    public class AddDataCleansingCommand
    {
        public int DataContainerId { get; set; }
        public string Name { get; set; }
    }

    public class ModifyDataCleansingCommand
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class AddDataCleansingPropertyCommand
    {
        public int DataCleansingId { get; set; }
        public string ColumnName { get; set; }
        public string Check { get; set; }
        public List<DataCleansingRule> Rules { get; set; } = new();
    }

    /// <summary>Changes the property named by Id (DataCleansingId is not used); its rules are replaced by the given ones.</summary>
    public class ModifyDataCleansingPropertyCommand : AddDataCleansingPropertyCommand
    {
        public int Id { get; set; }
    }
}

namespace ElnoVel.SourceData.Data
{
    using ElnoVel.SourceData.DataCleansings.Configuration;

    public partial class SourceDataDbContext
    {
        public DbSet<DataCleansing> DataCleansings => Set<DataCleansing>();
        public DbSet<DataCleansingProperty> DataCleansingProperties => Set<DataCleansingProperty>();
        public DbSet<DataCleansingExecution> DataCleansingExecutions => Set<DataCleansingExecution>();
        public DbSet<DataCleansingError> DataCleansingErrors => Set<DataCleansingError>();
    }
}
