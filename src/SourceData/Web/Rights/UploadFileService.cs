/*
 * Validates an upload request and hands its xlsx file to the import service, answering through the
 * controller given at construction. A container type outside the allowed array, a request without
 * a form file, an empty file, or a name not ending in .xlsx (any case) each give 400. Otherwise
 * the file is streamed to SaveUploadAsync, and its hash id and first-row columns come back as 200.
 */
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Import;
using ElnoVel.SourceData.Web.Models;
using Microsoft.AspNetCore.Mvc;

namespace ElnoVel.SourceData.Web.Rights
{
    public interface IUploadFileService
    {
        Task<IActionResult> ProcessUpload(DataContainerType dataContainerType);
    }

    /// <summary>
    /// Hands the request's xlsx to the import service, for the container types that may be uploaded.
    /// </summary>
    public class UploadFileService : IUploadFileService
    {
        private readonly ControllerBase _controller;
        private readonly ISourceDataImportService _importService;
        private readonly DataContainerType[] _allowed;

        public UploadFileService(ControllerBase controller, ISourceDataImportService importService, DataContainerType[] allowed)
        {
            _controller = controller;
            _importService = importService;
            _allowed = allowed;
        }

        public async Task<IActionResult> ProcessUpload(DataContainerType dataContainerType)
        {
            if (!_allowed.Contains(dataContainerType))
            {
                return _controller.BadRequest($"Upload to {dataContainerType} is not allowed");
            }

            var request = _controller.Request;
            // Only the first form file is read, and a request without form content counts as
            // having none.
            var file = request.HasFormContentType ? request.Form.Files.FirstOrDefault() : null;
            if (file == null || file.Length == 0 || !file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                return _controller.BadRequest("An xlsx file is needed");
            }

            try
            {
                await using var stream = file.OpenReadStream();
                var (importedHashId, columns) = await _importService.SaveUploadAsync(stream);
                return _controller.Ok(new UploadFileResult { ImportedHashId = importedHashId, Columns = columns });
            }
            catch (DataContainerDataValidationException e)
            {
                return _controller.BadRequest(e.Message);
            }
        }
    }
}
