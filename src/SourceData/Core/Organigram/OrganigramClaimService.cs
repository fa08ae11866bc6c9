/*
 * Answers claim and unit permission questions for a login from a list of grants read once from
 * configuration, when the service is built. Nothing is looked up per call, so both methods return
 * already-completed tasks.
 */
using Microsoft.Extensions.Configuration;

namespace ElnoVel.SourceData.Organigram;

/// <summary>Who holds which claim for which organisational unit.</summary>
public interface IOrganigramClaimService
{
    Task<List<string>> GetClaimListByAdUserLogin(string adUserLogin);
    Task<bool> HasUserPermissionToSzervezetiEgyseg(string szervezetiEgysegId, List<string> claimNames, string adUserLogin);
}

/// <summary>Reads appsettings section "Organigram": a list of { "User", "Claim", "Unit" } grants.</summary>
public class OrganigramClaimService : IOrganigramClaimService
{
    private readonly List<OrganigramGrant> _grants;

    public OrganigramClaimService(IConfiguration configuration)
    {
        // A missing or empty section gives an empty list, so every login then has no claims and no
        // permission.
        _grants = configuration.GetSection("Organigram").Get<List<OrganigramGrant>>() ?? new();
    }

    public Task<List<string>> GetClaimListByAdUserLogin(string adUserLogin) =>
        Task.FromResult(_grants.Where(g => IsUser(g, adUserLogin)).Select(g => g.Claim).Distinct().ToList());

    public Task<bool> HasUserPermissionToSzervezetiEgyseg(string szervezetiEgysegId, List<string> claimNames, string adUserLogin) =>
        Task.FromResult(_grants.Any(g => IsUser(g, adUserLogin) && claimNames.Contains(g.Claim) && g.Unit == szervezetiEgysegId));

    private static bool IsUser(OrganigramGrant grant, string login) => string.Equals(grant.User, login, StringComparison.OrdinalIgnoreCase);

    private class OrganigramGrant
    {
        public string User { get; set; }
        public string Claim { get; set; }
        public string Unit { get; set; }
    }
}
