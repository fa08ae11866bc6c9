/*
 * A plain data carrier pairing an error identifier with a message.
 */
namespace ElnoVel.SourceData.Web.DTOs
{
    public class Error
    {
        public string ErrorId { get; set; }

        public string Message { get; set; }
    }
}
