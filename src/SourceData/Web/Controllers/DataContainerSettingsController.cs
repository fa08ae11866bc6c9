/*
 * API for exporting and importing data container structure definitions. Plain export and import
 * require the "Permission:dataContainer.allDataContainers.admin" policy. The zip download takes
 * two steps. First, the DownloadUrl action issues a file download token tagged with
 * EXPORT_TOKEN_USED_BY_PARAM, an action-name string and the caller's "sub" claim, and returns a
 * URL carrying it as the FDT query value. Then the Download action, authenticated by the
 * FileDownloadToken scheme, validates that token against the same two strings and streams a zip of
 * the indented JSON export plus a text summary. Import takes the first uploaded .json file,
 * deserializes it, and passes it to the settings service.
 */
using AppFrm.Core;
using AppFrm.Core.FileDownloadTokens;
using AppFrm.Core.Web.EndpointValidation;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Export;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Security.Claims;
using System.Text;

namespace ElnoVel.SourceData.Web.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class DataContainerSettingsController : ControllerBase
    {
        /// <summary>
        /// Creation and validation both pass this value, so a token is accepted only if the two
        /// calls agree on it.
        /// </summary>
        public static string EXPORT_TOKEN_USED_BY_PARAM = "Export/Download";

        private readonly IDataContainerSettingsService _settingsService;
        private readonly IFileDownloadTokenService _tokenService;
        /// <summary>
        /// The extension is compared by exact string equality, so ".JSON" or "json" are rejected.
        /// </summary>
        private readonly string _allowedImportFileExtension = ".json";

        public DataContainerSettingsController(IDataContainerSettingsService settingsService,
            IFileDownloadTokenService tokenService)
        {
            _settingsService = settingsService;
            _tokenService = tokenService;
        }

        [HttpGet("ExportEveryStructure")]
        [Authorize(Policy = "Permission:dataContainer.allDataContainers.admin")]
        public async Task<IActionResult> ExportEveryStructureAsync()
        {
            return Ok(await _settingsService.ExportEveryStructureAsync());
        }

        [HttpGet("ExportDataContainerDefinitionsAndRelations/DownloadUrl")]
        [Authorize(Policy = "Permission:dataContainer.allDataContainers.admin")]
        public async Task<IActionResult> ExportDataContainerDefinitionsAndRelationsDownloadUrlAsync()
        {
            var identity = User.Identity as ClaimsIdentity;
            // The tenant is null when there is no ClaimsIdentity or no "sub" claim, and it is
            // passed on to CreateToken as is.
            var tenant = identity?.FindFirst("sub")?.Value?.Trim();

            // This second string must match the one given to ValidateToken in the Download action,
            // or validation fails.
            Guid token = await _tokenService.CreateToken(EXPORT_TOKEN_USED_BY_PARAM,
                "DataContainerSettingsController/ExportDataContainerDefinitionsAndRelationsDownloadUrlAsync",
                tenant);

            // The relative URL points at the Download action below, where the FDT query value is
            // bound to its token parameter.
            return Ok($"/api/DataContainerSettings/ExportDataContainerDefinitionsAndRelations/Download?FDT={token}");
        }

        [HttpGet("ExportDataContainerDefinitionsAndRelations/Download")]
        [Authorize(AuthenticationSchemes = "FileDownloadToken")]
        [AuthorizedBy("File download tokennel védve")]
        public async Task<IActionResult> ExportDataContainerDefinitionsAndRelationsDownloadAsync([FromQuery(Name = "FDT")] string token)
        {
            // new Guid expects a GUID-formatted string and throws for anything else, before
            // validation runs.
            var tokenValidateResult = await _tokenService.ValidateToken(new Guid(token),
                EXPORT_TOKEN_USED_BY_PARAM,
                "DataContainerSettingsController/ExportDataContainerDefinitionsAndRelationsDownloadUrlAsync");

            if (!tokenValidateResult.IsValid)
            {
                return Forbid();
            }

            var (exportData, exportSummary) = await _settingsService.ExportDataContainerDefinitionsAndRelationsAsync();

            using var memoryStream = new MemoryStream();
            // leaveOpen is true so the MemoryStream stays usable after the archive is disposed.
            // Disposing the archive at the end of this block writes the zip's central directory,
            // so the bytes are read only after it.
            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                var jsonEntry = archive.CreateEntry("definitionsExport.json");
                using (var entryStream = jsonEntry.Open())
                {
                    // The export object is serialized with Newtonsoft.Json in indented form and
                    // UTF-8 encoded as the first zip entry.
                    var jsonBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(exportData, Formatting.Indented));
                    await entryStream.WriteAsync(jsonBytes, 0, jsonBytes.Length);
                }

                var summaryEntry = archive.CreateEntry("exportSummary.txt");
                using (var entryStream = summaryEntry.Open())
                {
                    var summaryBytes = Encoding.UTF8.GetBytes(exportSummary);
                    await entryStream.WriteAsync(summaryBytes, 0, summaryBytes.Length);
                }
            }

            memoryStream.Seek(0, SeekOrigin.Begin);

            // ToArray copies the whole buffer regardless of position, and the browser receives the
            // result as definitionsExport.zip.
            return File(memoryStream.ToArray(), "application/zip", "definitionsExport.zip");
        }

        [HttpPost("ImportDataContainerDefinitions")]
        [Authorize(Policy = "Permission:dataContainer.allDataContainers.admin")]
        public async Task<IActionResult> ImportDataContainerDefinitionsAndRelationsAsync([FromForm(Name = "files[]")] List<IFormFile> files)
        {
            // Only the first file from the "files[]" form field is used, and any further files are
            // ignored.
            var file = files.FirstOrDefault();
            if (file == null || file.Length == 0)
            {
                return BadRequest(new
                {
                    Error = PostUploadErrors.FileIsEmpty.ToString(),
                    ErrorCode = "The uploaded file is empty.",
                });
            }

            var fileExtension = Path.GetExtension(file.FileName);
            if (fileExtension != _allowedImportFileExtension)
            {
                return BadRequest(new
                {
                    Error = PostUploadErrors.NotSupportedFileExtension.ToString(),
                    ErrorCode = $"The file extension '{fileExtension}' is not supported.",
                });
            }

            // Reading, deserializing and importing share one try block, so a JSON error and a
            // service failure both produce the same 400 response.
            try
            {
                var json = await new StreamReader(file.OpenReadStream()).ReadToEndAsync();
                var data = JsonConvert.DeserializeObject<DataContainerDefinitionsExportDto>(json);

                await _settingsService.ImportDataContainerDefinitionsAndRelationsAsync(data);
            }
            catch (Exception ex)
            {
                // Any parse or import failure becomes a 400 carrying the exception's message.
                return BadRequest(ex.Message);
            }

            return Ok();
        }

        /// <summary>
        /// Members are sent to clients through ToString, so renaming one changes the error text
        /// clients see.
        /// </summary>
        private enum PostUploadErrors
        {
            SourceDataValidationError,
            SourceDataAlredyExists,
            InvalidFileCount,
            FileIsEmpty,
            NotSupportedFileExtension
        }
    }
}
