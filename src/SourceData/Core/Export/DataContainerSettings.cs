using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;

namespace ElnoVel.SourceData.Export;

/// <summary>Container definitions and their relations: the specialties they belong to.</summary>
public class DataContainerDefinitionsExportDto
{
    public List<SourceDataDefinition> Definitions { get; set; } = new();
    public List<SpecialtyListItemDto> Specialties { get; set; } = new();
}
