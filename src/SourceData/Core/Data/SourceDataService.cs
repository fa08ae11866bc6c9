/*
 * Builds and runs raw SQLite SQL on each container's own row table and on its "_History" twin,
 * over the connection of the EF context. GetSourceDataAsync composes a SELECT from the
 * definition's columns, a WHERE from a raw predicate and the grid's JSON filter, an ORDER BY and a
 * LIMIT, and gathers all values into one parameter dictionary. ToDb and FromDb convert values
 * between their grid or JSON form and their stored form for each column type. Updates and deletes
 * first copy the affected rows into the history table and only then change them. CreateTableAsync
 * creates both tables, which the other calls need to exist.
 */
using DevExtreme.AspNet.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SQLitePCL;
using System.Data.Common;
using System.Globalization;

namespace ElnoVel.SourceData.Data;

/// <summary>A container's definition (columns as the specialty filter lets through) and its rows, keyed by db column name.</summary>
public class SourceDataResult
{
    public SourceDataDefinition SourceDataDefinition { get; set; }
    /// <summary>
    /// Each row comes from QueryAsync, so its keys match case-insensitively. Definition columns
    /// hold FromDb-converted values, while Id and ModificationType stay as SQLite returned them.
    /// </summary>
    public List<IDictionary<string, object>> Rows { get; set; } = new();
}

public interface ISourceDataService
{
    Task<SourceDataResult> GetSourceDataAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext,
        DataSourceLoadOptionsBase loadOptions = null, string predicate = null, bool includeModificationType = false);
    Task<int> GetSourceDataTotalCountAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext,
        DataSourceLoadOptionsBase loadOptions, string predicate);
    Task CreateTableAsync(SourceDataDefinition definition);
    Task<long> InsertRowAsync(SourceDataDefinition definition, IDictionary<string, object> row);
    Task UpdateRowAsync(SourceDataDefinition definition, long rowId, IDictionary<string, object> values);
    Task DeleteRowsAsync(SourceDataDefinition definition, string predicate = null, IDictionary<string, object> parameters = null);
    Task<List<IDictionary<string, object>>> GetHistoryAsync(SourceDataDefinition definition);
    Task<List<IDictionary<string, object>>> QueryAsync(string sql, IDictionary<string, object> parameters = null);
    Task<int> ExecuteAsync(string sql, IDictionary<string, object> parameters = null);
    Task<string> GetSqlErrorAsync(string sql);
}

/// <summary>All SQL on the containers' row tables. Names come only from definitions; values are parameters.</summary>
public class SourceDataService : ISourceDataService
{
    /// <summary>
    /// Id and ModificationType are fixed names that never appear among a definition's columns. Id
    /// is the autoincrement key, and ModificationType exists only on report tables.
    /// </summary>
    public const string IdColumn = "Id";
    public const string ModificationTypeColumn = "ModificationType";

    /// <summary>
    /// Raw SQL shares this context's DbConnection, which OpenConnectionAsync opens and then leaves
    /// open.
    /// </summary>
    private readonly SourceDataDbContext _db;
    private readonly ISourceDataDefinitionService _definitionService;

    public SourceDataService(SourceDataDbContext db, ISourceDataDefinitionService definitionService)
    {
        _db = db;
        _definitionService = definitionService;
    }

    public async Task<SourceDataResult> GetSourceDataAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext,
        DataSourceLoadOptionsBase loadOptions = null, string predicate = null, bool includeModificationType = false)
    {
        var definition = await _definitionService.GetSourceDataDefinitionAsync(sourceDataId, specialtyFilterContext);
        // Rows may be sorted by any of the container's columns (a report's default sort column can be
        // one the user does not see); filters take only the columns the user sees.
        var sortable = specialtyFilterContext.FilterByUserSpecialties && loadOptions?.Sort is { Length: > 0 }
            ? await _definitionService.GetSourceDataDefinitionAsync(sourceDataId, SpecialtyFilterContext.NoFilter()) : definition;
        // Where and Limit share this one dictionary. Their names (f0, f1, … and take, skip)
        // therefore never collide within a single statement.
        var parameters = new Dictionary<string, object>();
        // Id is always selected first, ahead of the columns the specialty filter lets through.
        var columns = definition.Columns.Select(c => Quote(c.DbColumnName)).Prepend(Quote(IdColumn)).ToList();
        if (includeModificationType && definition.DataContainerType == DataContainerType.Report)
            columns.Add(Quote(ModificationTypeColumn));
        // Where checks filter selectors against the filtered definition, so filtering on a hidden
        // column throws ArgumentException in ColumnOf. OrderBy instead uses the unfiltered
        // definition when one was loaded.
        var sql = $"SELECT {string.Join(", ", columns)} FROM {Quote(definition.DbTableName)}"
            + Where(definition, loadOptions, predicate, parameters) + OrderBy(sortable, loadOptions) + Limit(loadOptions, parameters);
        var rows = await QueryAsync(sql, parameters);
        // Stored text and integers are turned into typed values for the grid; for example, a Bool
        // column holding 1 becomes true.
        foreach (var row in rows)
            foreach (var column in definition.Columns)
                row[column.DbColumnName] = FromDb(row[column.DbColumnName], column.Type);
        return new SourceDataResult { SourceDataDefinition = definition, Rows = rows };
    }

    public async Task<int> GetSourceDataTotalCountAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext,
        DataSourceLoadOptionsBase loadOptions, string predicate)
    {
        var definition = await _definitionService.GetSourceDataDefinitionAsync(sourceDataId, specialtyFilterContext);
        var parameters = new Dictionary<string, object>();
        // This query uses the same WHERE as GetSourceDataAsync but has no ORDER BY or LIMIT, so
        // the count covers every matching row and not just one page.
        var rows = await QueryAsync($"SELECT COUNT(*) AS [Count] FROM {Quote(definition.DbTableName)}" + Where(definition, loadOptions, predicate, parameters), parameters);
        return Convert.ToInt32(rows[0]["Count"]);
    }

    /// <summary>
    /// The call can be repeated for an existing container. IF NOT EXISTS skips tables that are
    /// already present, and the loop below adds only the definition columns that are missing.
    /// Existing columns keep their type, and columns no longer in the definition remain in the
    /// table.
    /// </summary>
    public async Task CreateTableAsync(SourceDataDefinition definition)
    {
        var extra = definition.DataContainerType == DataContainerType.Report ? $", {Quote(ModificationTypeColumn)} INTEGER NULL" : "";
        var columns = string.Concat(definition.Columns.Select(c => $", {Quote(c.DbColumnName)} {SqlType(c.Type)}"));
        await ExecuteAsync($"CREATE TABLE IF NOT EXISTS {Quote(definition.DbTableName)} ({Quote(IdColumn)} INTEGER PRIMARY KEY AUTOINCREMENT{columns}{extra})");
        // In the history table, Id is an ordinary column because one row can be copied there many
        // times. HistoryId keeps the order in which copies were made.
        await ExecuteAsync($"CREATE TABLE IF NOT EXISTS {Quote(definition.DbTableName + "_History")} ([HistoryId] INTEGER PRIMARY KEY AUTOINCREMENT, "
            + $"{Quote(IdColumn)} INTEGER{columns}{extra}, [ChangeType] TEXT, [ChangedAt] TEXT)");
        foreach (var table in new[] { definition.DbTableName, definition.DbTableName + "_History" })
        {
            var existing = (await QueryAsync($"SELECT name FROM pragma_table_info(@table)", new Dictionary<string, object> { ["table"] = table }))
                .Select(r => (string)r["name"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var column in definition.Columns.Where(c => !existing.Contains(c.DbColumnName)))
                await ExecuteAsync($"ALTER TABLE {Quote(table)} ADD COLUMN {Quote(column.DbColumnName)} {SqlType(column.Type)}");
        }
    }

    /// <summary>
    /// Only keys that match definition columns are written, as p0, p1, … in column order, with
    /// ModificationType last for reports. The names and values lists line up because both are
    /// appended in the same loop.
    /// </summary>
    public async Task<long> InsertRowAsync(SourceDataDefinition definition, IDictionary<string, object> row)
    {
        var parameters = new Dictionary<string, object>();
        var names = new List<string>();
        foreach (var column in definition.Columns.Where(c => row.ContainsKey(c.DbColumnName)))
        {
            names.Add(Quote(column.DbColumnName));
            parameters["p" + parameters.Count] = ToDb(row[column.DbColumnName], column.Type);
        }
        if (definition.DataContainerType == DataContainerType.Report && row.TryGetValue(ModificationTypeColumn, out var modificationType))
        {
            names.Add(Quote(ModificationTypeColumn));
            parameters["p" + parameters.Count] = modificationType ?? DBNull.Value;
        }
        var values = string.Join(", ", parameters.Keys.Select(k => "@" + k));
        // With no recognized keys the row gets only its defaults. In either case the trailing
        // SELECT returns the new Id in the same command.
        var sql = names.Count == 0
            ? $"INSERT INTO {Quote(definition.DbTableName)} DEFAULT VALUES; SELECT last_insert_rowid() AS [Id]"
            : $"INSERT INTO {Quote(definition.DbTableName)} ({string.Join(", ", names)}) VALUES ({values}); SELECT last_insert_rowid() AS [Id]";
        return Convert.ToInt64((await QueryAsync(sql, parameters))[0][IdColumn]);
    }

    public async Task UpdateRowAsync(SourceDataDefinition definition, long rowId, IDictionary<string, object> values)
    {
        var parameters = new Dictionary<string, object> { ["id"] = rowId };
        var sets = new List<string>();
        foreach (var column in definition.Columns.Where(c => values.ContainsKey(c.DbColumnName)))
        {
            sets.Add($"{Quote(column.DbColumnName)} = @p{sets.Count}");
            parameters["p" + (sets.Count - 1)] = ToDb(values[column.DbColumnName], column.Type);
        }
        if (definition.DataContainerType == DataContainerType.Report && values.TryGetValue(ModificationTypeColumn, out var modificationType))
        {
            sets.Add($"{Quote(ModificationTypeColumn)} = @p{sets.Count}");
            parameters["p" + (sets.Count - 1)] = modificationType ?? DBNull.Value;
        }
        // If no key matched, nothing runs, so no history row is written either.
        if (sets.Count == 0)
            return;
        // The history copy is taken before the UPDATE so that it records the values as they were
        // before the change. It reuses the same parameters so that @id resolves.
        await KeepHistoryAsync(definition, "Modified", $"{Quote(IdColumn)} = @id", parameters);
        await ExecuteAsync($"UPDATE {Quote(definition.DbTableName)} SET {string.Join(", ", sets)} WHERE {Quote(IdColumn)} = @id", parameters);
    }

    /// <summary>
    /// The predicate is raw SQL, and its parameters are passed through unchanged. A blank predicate
    /// becomes "1 = 1" and matches every row.
    /// </summary>
    public async Task DeleteRowsAsync(SourceDataDefinition definition, string predicate = null, IDictionary<string, object> parameters = null)
    {
        var where = string.IsNullOrWhiteSpace(predicate) ? "1 = 1" : predicate;
        // Rows are copied before they are deleted; after the DELETE there would be nothing left to
        // copy.
        await KeepHistoryAsync(definition, "Deleted", where, parameters);
        await ExecuteAsync($"DELETE FROM {Quote(definition.DbTableName)} WHERE {where}", parameters);
    }

    public async Task<List<IDictionary<string, object>>> GetHistoryAsync(SourceDataDefinition definition)
    {
        var columns = string.Concat(definition.Columns.Select(c => ", " + Quote(c.DbColumnName)));
        // Returns the copies oldest first, converted just as GetSourceDataAsync converts rows.
        var rows = await QueryAsync($"SELECT {Quote(IdColumn)}{columns}, [ChangeType], [ChangedAt] FROM {Quote(definition.DbTableName + "_History")} ORDER BY [HistoryId]");
        foreach (var row in rows)
            foreach (var column in definition.Columns)
                row[column.DbColumnName] = FromDb(row[column.DbColumnName], column.Type);
        return rows;
    }

    /// <summary>
    /// Copies each row matching where, with its Id and definition columns, into the "_History"
    /// table, tagged with changeType and the current UTC time. The caller's parameters are copied
    /// into a new dictionary so that adding changeType and changedAt does not change the caller's
    /// dictionary.
    /// </summary>
    private async Task KeepHistoryAsync(SourceDataDefinition definition, string changeType, string where, IDictionary<string, object> parameters)
    {
        var columns = string.Concat(definition.Columns.Select(c => ", " + Quote(c.DbColumnName)));
        // The "o" format gives round-trip ISO 8601 text.
        var all = new Dictionary<string, object>(parameters ?? new Dictionary<string, object>()) { ["changeType"] = changeType, ["changedAt"] = DateTime.UtcNow.ToString("o") };
        await ExecuteAsync($"INSERT INTO {Quote(definition.DbTableName + "_History")} ({Quote(IdColumn)}{columns}, [ChangeType], [ChangedAt]) "
            + $"SELECT {Quote(IdColumn)}{columns}, @changeType, @changedAt FROM {Quote(definition.DbTableName)} WHERE {where}", all);
    }

    /// <summary>
    /// Reads every row into a dictionary keyed by the reader's column names, case-insensitively,
    /// with DB nulls turned into null. The command and reader are disposed here, but the connection
    /// stays open.
    /// </summary>
    public async Task<List<IDictionary<string, object>>> QueryAsync(string sql, IDictionary<string, object> parameters = null)
    {
        using var command = await CreateCommandAsync(sql, parameters);
        using var reader = await command.ExecuteReaderAsync();
        var rows = new List<IDictionary<string, object>>();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public async Task<int> ExecuteAsync(string sql, IDictionary<string, object> parameters = null)
    {
        using var command = await CreateCommandAsync(sql, parameters);
        // Returns the affected-row count that the provider reports.
        return await command.ExecuteNonQueryAsync();
    }

    /// <summary>Prepares the SQL without running it: null when it is one valid statement, else SQLite's error text.</summary>
    public async Task<string> GetSqlErrorAsync(string sql)
    {
        // The native handle of the context's SQLite connection is used so that sqlite3_errmsg
        // reports the error of this same prepare call.
        var connection = (SqliteConnection)await OpenConnectionAsync();
        // sqlite3_prepare_v2 compiles only the first statement and returns the remaining text in
        // tail. A non-blank tail therefore means that more SQL followed the first statement.
        var result = raw.sqlite3_prepare_v2(connection.Handle, sql, out var statement, out string tail);
        // The prepared statement is disposed without ever being stepped, so the SQL is checked but
        // not executed.
        using (statement)
            return result != raw.SQLITE_OK ? raw.sqlite3_errmsg(connection.Handle).utf8_to_string()
                : string.IsNullOrWhiteSpace(tail) ? null : "The SQL must be one statement";
    }

    private async Task<DbConnection> OpenConnectionAsync()
    {
        // This is the context's own connection. It is opened only if it is closed and is not
        // closed again here.
        var connection = _db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();
        return connection;
    }

    private async Task<DbCommand> CreateCommandAsync(string sql, IDictionary<string, object> parameters)
    {
        var command = (await OpenConnectionAsync()).CreateCommand();
        command.CommandText = sql;
        // Each key gets an "@" prefix to match the names in the SQL, and null values are sent as
        // DBNull.
        foreach (var (name, value) in parameters ?? new Dictionary<string, object>())
            command.Parameters.Add(new SqliteParameter("@" + name, value ?? DBNull.Value));
        return command;
    }

    /// <summary>
    /// Wraps a name in brackets and doubles any "]", so "a]b" becomes "[a]]b]".
    /// </summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Date, DateTime, String and any other type are stored as TEXT.
    /// </summary>
    public static string SqlType(DataContainerDataType type) => type switch
    {
        DataContainerDataType.Int or DataContainerDataType.Bool => "INTEGER",
        DataContainerDataType.Float => "REAL",
        DataContainerDataType.Decimal => "NUMERIC",
        _ => "TEXT"
    };

    /// <summary>A value as stored for the column type; throws FormatException when it does not fit the type.</summary>
    public static object ToDb(object value, DataContainerDataType type)
    {
        // Values from the grid's JSON arrive as JValue and are unwrapped to their CLR value first.
        if (value is JValue jValue)
            value = jValue.Value;
        // An empty string becomes NULL for every type except String, so clearing a numeric cell
        // stores NULL instead of failing to convert.
        if (value == null || value is DBNull || value is string { Length: 0 } && type != DataContainerDataType.String)
            return DBNull.Value;
        var invariant = CultureInfo.InvariantCulture;
        // All conversions use the invariant culture. Int "42" gives 42L, and Decimal goes through
        // decimal parsing and is stored as a double. Bool maps "1" to 1 and "0" to 0, and passes
        // other strings to bool.Parse ("true" gives 1). Dates become fixed-format text, with
        // DateTime in the same "yyyy-MM-ddTHH:mm:ss" form that FilterSql uses for date filter
        // values.
        return type switch
        {
            DataContainerDataType.Int => Convert.ToInt64(value, invariant),
            DataContainerDataType.Float => Convert.ToDouble(value, invariant),
            DataContainerDataType.Decimal => Convert.ToDouble(Convert.ToDecimal(value, invariant)),
            DataContainerDataType.Bool => value is string s ? (s == "1" || s != "0" && bool.Parse(s) ? 1L : 0L) : Convert.ToBoolean(value, invariant) ? 1L : 0L,
            DataContainerDataType.Date => (value is DateTime d ? d : DateTime.Parse(Convert.ToString(value, invariant), invariant)).ToString("yyyy-MM-dd"),
            DataContainerDataType.DateTime => (value is DateTime dt ? dt : DateTime.Parse(Convert.ToString(value, invariant), invariant)).ToString("yyyy-MM-ddTHH:mm:ss"),
            _ => Convert.ToString(value, invariant)
        };
    }

    /// <summary>
    /// Reverses ToDb: NULL becomes null, and Decimal is read back as a decimal.
    /// </summary>
    public static object FromDb(object value, DataContainerDataType type)
    {
        if (value == null || value is DBNull)
            return null;
        var invariant = CultureInfo.InvariantCulture;
        // Bool is true for any non-zero integer. Date and DateTime text is parsed back into a
        // DateTime.
        return type switch
        {
            DataContainerDataType.Int => Convert.ToInt64(value, invariant),
            DataContainerDataType.Float => Convert.ToDouble(value, invariant),
            DataContainerDataType.Decimal => Convert.ToDecimal(value, invariant),
            DataContainerDataType.Bool => Convert.ToInt64(value, invariant) != 0,
            DataContainerDataType.Date or DataContainerDataType.DateTime => DateTime.Parse(Convert.ToString(value, invariant), invariant),
            _ => Convert.ToString(value, invariant)
        };
    }

    /// <summary>
    /// Turns a grid selector into a quoted column name. Id and ModificationType are always
    /// accepted; any other selector must match a definition column case-insensitively or an
    /// ArgumentException is thrown. The returned name is the definition's spelling, so only names
    /// from the definition reach the SQL.
    /// </summary>
    private static string ColumnOf(SourceDataDefinition definition, string selector)
    {
        if (string.Equals(selector, IdColumn, StringComparison.OrdinalIgnoreCase) || string.Equals(selector, ModificationTypeColumn, StringComparison.OrdinalIgnoreCase))
            return Quote(selector);
        var column = definition.Columns.FirstOrDefault(c => string.Equals(c.DbColumnName, selector, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown column '{selector}'");
        return Quote(column.DbColumnName);
    }

    /// <summary>
    /// The raw predicate is wrapped in parentheses so that an OR inside it cannot escape the AND
    /// with the grid filter.
    /// </summary>
    private static string Where(SourceDataDefinition definition, DataSourceLoadOptionsBase loadOptions, string predicate, IDictionary<string, object> parameters)
    {
        var conditions = new List<string>();
        if (!string.IsNullOrWhiteSpace(predicate))
            conditions.Add($"({predicate})");
        if (loadOptions?.Filter is { Count: > 0 })
            conditions.Add(FilterSql(definition, JArray.FromObject(loadOptions.Filter), parameters));
        return conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
    }

    /// <summary>The grid's filter as SQL: [selector, op, value], [selector, value], ["!", f], or filters joined by "and"/"or".</summary>
    public static string FilterSql(SourceDataDefinition definition, JArray filter, IDictionary<string, object> parameters)
    {
        if (filter.Count == 2 && filter[0].Type == JTokenType.String && (string)filter[0] == "!")
            return $"NOT ({FilterSql(definition, (JArray)filter[1], parameters)})";
        // A group is read left to right. Nested arrays become parenthesized parts, and a string
        // between them sets the joiner for the parts that follow, with AND as the default. For
        // example, [["a","=",1],"or",["b","=",2]] gives "([a] = @f0) OR ([b] = @f1)".
        if (filter[0] is JArray)
        {
            var parts = new List<string>();
            var joiner = "AND";
            foreach (var item in filter)
            {
                if (item is JArray nested)
                    parts.Add((parts.Count > 0 ? $" {joiner} " : "") + $"({FilterSql(definition, nested, parameters)})");
                else
                    joiner = string.Equals((string)item, "or", StringComparison.OrdinalIgnoreCase) ? "OR" : "AND";
            }
            return string.Concat(parts);
        }
        var column = ColumnOf(definition, (string)filter[0]);
        // A two-element condition [selector, value] means equality.
        var operation = filter.Count == 2 ? "=" : ((string)filter[1]).ToLowerInvariant();
        var value = ((JValue)filter[filter.Count == 2 ? 1 : 2]).Value;
        // A null value becomes IS NOT NULL for "<>" and IS NULL for every other operation, and no
        // parameter is added.
        if (value == null)
            return operation == "<>" ? $"{column} IS NOT NULL" : $"{column} IS NULL";
        // Booleans and dates are converted to the stored forms that ToDb writes, 1/0 and
        // fixed-format text, so comparisons match the stored values.
        if (value is bool b)
            value = b ? 1L : 0L;
        else if (value is DateTime d)
            value = d.ToString("yyyy-MM-ddTHH:mm:ss");
        // Naming the parameter by the dictionary's count keeps names unique across recursive calls
        // that share the dictionary.
        var name = "f" + parameters.Count;
        parameters[name] = value;
        // LIKE patterns are built in SQL by concatenating "%" to the parameter, so the value
        // itself stays a parameter.
        return operation switch
        {
            "=" or "<>" or ">" or ">=" or "<" or "<=" => $"{column} {operation} @{name}",
            "contains" => $"{column} LIKE '%' || @{name} || '%'",
            "notcontains" => $"{column} NOT LIKE '%' || @{name} || '%'",
            "startswith" => $"{column} LIKE @{name} || '%'",
            "endswith" => $"{column} LIKE '%' || @{name}",
            _ => throw new ArgumentException($"Unknown filter operation '{operation}'")
        };
    }

    private static string OrderBy(SourceDataDefinition definition, DataSourceLoadOptionsBase loadOptions)
    {
        if (loadOptions?.Sort is not { Length: > 0 })
            return "";
        // Sort selectors go through ColumnOf, so an unknown selector throws instead of reaching
        // the SQL.
        return " ORDER BY " + string.Join(", ", loadOptions.Sort.Select(s => ColumnOf(definition, s.Selector) + (s.Desc ? " DESC" : " ASC")));
    }

    private static string Limit(DataSourceLoadOptionsBase loadOptions, IDictionary<string, object> parameters)
    {
        // When Take and Skip are both zero or less, no LIMIT clause is added.
        if (loadOptions == null || loadOptions.Take <= 0 && loadOptions.Skip <= 0)
            return "";
        // In SQLite a negative LIMIT means no upper bound. Skip 20 with Take 0 therefore gives
        // "LIMIT -1 OFFSET 20".
        parameters["take"] = loadOptions.Take > 0 ? loadOptions.Take : -1;
        parameters["skip"] = loadOptions.Skip;
        return " LIMIT @take OFFSET @skip";
    }
}
