namespace ElnoVel.SourceData.Options;

/// <summary>Section "DataContainer" of appsettings.</summary>
public class DataContainerTypeOptions
{
    public bool DataContainerMasterDataTypeAllowed { get; set; }
}
