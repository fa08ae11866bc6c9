/*
 * Keeps uploaded xlsx files on disk, each named by the uppercase hex SHA-256 of its bytes, and
 * reads their rows back. SaveUploadAsync buffers the upload and opens it as a workbook to read its
 * header row before writing it. Uploading the same content again yields the same id and rewrites
 * the same file. GetImportedRowsAsync checks the id's shape and existence, reopens the file and
 * maps each later used row by header name.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElnoVel.SourceData.Import;

/// <summary>Uploaded files live in the folder of configuration key "UploadFolder" (default "uploads" under the content
/// root), each named by its ImportedHashId.</summary>
public class SourceDataImportService : ISourceDataImportService
{
    private readonly string _folder;

    public SourceDataImportService(IConfiguration configuration, IHostEnvironment environment)
    {
        // The configured folder takes precedence; otherwise "uploads" under the content root.
        _folder = configuration["UploadFolder"] ?? Path.Combine(environment.ContentRootPath, "uploads");
    }

    public async Task<(string ImportedHashId, List<string> Columns)> SaveUploadAsync(Stream content)
    {
        // Buffered once so the same bytes can be parsed, hashed and written.
        var bytes = new MemoryStream();
        await content.CopyToAsync(bytes);
        List<string> columns;
        try
        {
            using var workbook = new XLWorkbook(bytes);
            columns = workbook.Worksheet(1).Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            throw new DataContainerDataValidationException("The file is not a readable xlsx workbook: " + e.Message);
        }
        // ToHexString gives 64 uppercase hex characters, the exact shape the pattern in
        // GetImportedRowsAsync accepts.
        var hash = Convert.ToHexString(SHA256.HashData(bytes.ToArray()));
        Directory.CreateDirectory(_folder);
        await File.WriteAllBytesAsync(PathOf(hash), bytes.ToArray());
        return (hash, columns);
    }

    public Task<List<Dictionary<string, object>>> GetImportedRowsAsync(string importedHashId)
    {
        // Only a 64-character uppercase hex id is accepted, so the id can name nothing but a file
        // directly inside the upload folder.
        if (importedHashId == null || !Regex.IsMatch(importedHashId, "^[0-9A-F]{64}$") || !File.Exists(PathOf(importedHashId)))
            throw new DataContainerDataValidationException($"No uploaded file '{importedHashId}'");
        using var workbook = new XLWorkbook(PathOf(importedHashId));
        var sheet = workbook.Worksheet(1);
        // Keyed by column number. A column whose header cell is empty is not read at all.
        var headers = sheet.Row(1).CellsUsed().ToDictionary(c => c.Address.ColumnNumber, c => c.GetString());
        var rows = new List<Dictionary<string, object>>();
        // RowsUsed skips empty rows, and row 1 is the header.
        foreach (var line in sheet.RowsUsed().Where(r => r.RowNumber() > 1))
        {
            var row = new Dictionary<string, object>();
            foreach (var (column, name) in headers)
                row.TryAdd(name, ValueOf(line.Cell(column).Value));
            rows.Add(row);
        }
        return Task.FromResult(rows);
    }

    private string PathOf(string importedHashId) => Path.Combine(_folder, importedHashId + ".xlsx");

    /// <summary>
    /// Numbers come back as double. Types not listed, such as text or error cells, come back as
    /// their string form.
    /// </summary>
    private static object ValueOf(XLCellValue value) => value.Type switch
    {
        XLDataType.Blank => null,
        XLDataType.Boolean => value.GetBoolean(),
        XLDataType.Number => value.GetNumber(),
        XLDataType.DateTime => value.GetDateTime(),
        _ => value.ToString()
    };
}
