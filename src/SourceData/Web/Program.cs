/*
 * Empty Program class; it declares no members or startup logic.
 */
namespace ElnoVel.SourceData.Web;

public class Program
{
}
