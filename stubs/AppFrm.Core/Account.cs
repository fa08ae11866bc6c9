// Stand-in for AppFrm.Core.Account of the maker's framework (not served): module permission declarations.
namespace AppFrm.Core.Account;

public interface IModuleAuthorizationPermissionProvider
{
    List<string> DefaultSuperAdministratorPermissions { get; }
    Task<ModulePermissions> GetModulePermissions();
}

public class ModulePermissions
{
    public string ModuleName { get; set; }
    public List<PermissionGroup> PermissionGroups { get; set; } = new();
}

public class PermissionGroup
{
    public string Name { get; set; }
    public List<Permission> Permissions { get; set; } = new();
}

public class Permission
{
    public const string PolicyPrefix = "Permission:";
    public string PolicyName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }

    /// <summary>The claim value a user needs: the policy name without its prefix.</summary>
    public string ClaimValue => PolicyName.StartsWith(PolicyPrefix) ? PolicyName[PolicyPrefix.Length..] : PolicyName;

    public static Permission FromPolicyName(string policyName, string name, string description) =>
        new() { PolicyName = policyName, Name = name, Description = description };
}
