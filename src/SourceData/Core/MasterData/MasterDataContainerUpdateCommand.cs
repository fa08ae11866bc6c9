/*
 * Carries only the id of the master-data container to update.
 */
namespace ElnoVel.SourceData.MasterData;

public class MasterDataContainerUpdateCommand
{
    public int MasterDataContainerId { get; set; }
}
