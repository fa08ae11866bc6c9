using ElnoVel.SourceData.Definition;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace ElnoVel.SourceData.Data.Keys;

public static class RowKeyHash
{
    /// <summary>SHA-256 of the row's key values as stored; rows with equal keys have equal hashes.</summary>
    public static string Of(IEnumerable<SourceDataColumn> keyColumns, IDictionary<string, object> row) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
            keyColumns.Select(c => SourceDataService.ToDb(row.TryGetValue(c.DbColumnName, out var value) ? value : null, c.Type) is var v && v is DBNull ? null : v)))));
}
