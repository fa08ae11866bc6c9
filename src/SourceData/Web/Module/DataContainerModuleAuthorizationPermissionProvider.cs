/*
 * Describes the data container module's permissions through
 * IModuleAuthorizationPermissionProvider. Two policy names are granted to super administrators by
 * default, and the same two appear in the permission catalog, each in its own named group.
 */
using AppFrm.Core.Account;

namespace ElnoVel.SourceData.Web.Module
{
    public class DataContainerModuleAuthorizationPermissionProvider : IModuleAuthorizationPermissionProvider
    {
        public System.Collections.Generic.List<string> DefaultSuperAdministratorPermissions
        {
            // A new list is built on every read, so a caller that modifies it does not change
            // later results.
            get => new() { "Permission:dataContainer.allDataContainers.admin", "Permission:dataContainer.reports.modifyForcedClose" };
        }

        public System.Threading.Tasks.Task<ModulePermissions> GetModulePermissions()
        {
            // The task is already completed when it is returned. Both policy strings repeat those
            // in DefaultSuperAdministratorPermissions, so renaming one means editing both places.
            return System.Threading.Tasks.Task.FromResult(new ModulePermissions
            {
                ModuleName = "Adatkonténer",
                PermissionGroups = new System.Collections.Generic.List<PermissionGroup> {
                    new PermissionGroup
                    {
                        Name = "Összes adatkonténer",
                        Permissions = new()
                        {
                            Permission.FromPolicyName("Permission:dataContainer.allDataContainers.admin", "DataContainer module admin", "Permission to view and edit any datacontainer and its data.")
                        }
                    },
                    new PermissionGroup
                    {
                        Name = "Riportok",
                        Permissions = new()
                        {
                            Permission.FromPolicyName("Permission:dataContainer.reports.modifyForcedClose", "Report modify forced close", "Permission to forced close report modify in progress.")
                        }
                    }
                }
            });
        }
    }
}
