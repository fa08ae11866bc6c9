// Stand-in for the sign-in service (Negotiate) and the framework's permission policies: a request names
// its user in header X-User; users and roles live in the framework DB, filled from appsettings "Users".
using AppFrm.Core.Account;
using AppFrm.Core.EntityFramework;
using AppFrm.Core.FileDownloadTokens;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace AppFrm.Core.Authentication;

public static class UserClaims
{
    public const string SuperAdministratorRole = "Super administrator";

    /// <summary>The principal of a known user: sub, name and one permission claim per role claim.</summary>
    public static async Task<ClaimsPrincipal> CreatePrincipalAsync(CoreDbContext db, IEnumerable<IModuleAuthorizationPermissionProvider> providers,
        string scheme, string userName = null, string userId = null)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => userId != null ? u.Id == userId : u.UserName == userName);
        if (user == null)
            return null;
        var roleIds = db.UserRoles.Where(ur => ur.UserId == user.Id).Select(ur => ur.RoleId);
        var roleNames = await db.Roles.Where(r => roleIds.Contains(r.Id)).Select(r => r.Name).ToListAsync();
        var permissions = await db.RoleClaims.Where(c => roleIds.Contains(c.RoleId) && c.ClaimType == "permission")
            .Select(c => c.ClaimValue).ToListAsync();
        if (roleNames.Contains(SuperAdministratorRole))
            permissions.AddRange(providers.SelectMany(p => p.DefaultSuperAdministratorPermissions)
                .Select(p => Permission.FromPolicyName(p, null, null).ClaimValue));

        var claims = new List<Claim> { new("sub", user.Id), new(ClaimTypes.Name, user.UserName) };
        claims.AddRange(roleNames.Select(r => new Claim(ClaimTypes.Role, r)));
        claims.AddRange(permissions.Distinct().Select(p => new Claim("permission", p)));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, scheme, ClaimTypes.Name, ClaimTypes.Role));
    }
}

public class UserHeaderAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly CoreDbContextFactory _dbFactory;
    private readonly IEnumerable<IModuleAuthorizationPermissionProvider> _providers;

    public UserHeaderAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        CoreDbContextFactory dbFactory, IEnumerable<IModuleAuthorizationPermissionProvider> providers) : base(options, logger, encoder)
    {
        _dbFactory = dbFactory;
        _providers = providers;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string userName = Request.Headers["X-User"];
        if (string.IsNullOrWhiteSpace(userName))
            return AuthenticateResult.NoResult();
        using var db = _dbFactory.Create();
        var principal = await UserClaims.CreatePrincipalAsync(db, _providers, Scheme.Name, userName: userName.Trim());
        return principal == null ? AuthenticateResult.Fail("Unknown user") : AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }
}

public class FileDownloadTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly CoreDbContextFactory _dbFactory;
    private readonly IEnumerable<IModuleAuthorizationPermissionProvider> _providers;
    private readonly IFileDownloadTokenService _tokens;

    public FileDownloadTokenAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        CoreDbContextFactory dbFactory, IEnumerable<IModuleAuthorizationPermissionProvider> providers, IFileDownloadTokenService tokens)
        : base(options, logger, encoder)
    {
        _dbFactory = dbFactory;
        _providers = providers;
        _tokens = tokens;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Guid.TryParse(Request.Query["FDT"], out var token))
            return AuthenticateResult.NoResult();
        var sub = _tokens.GetTokenUser(token);
        if (sub == null)
            return AuthenticateResult.Fail("Unknown or used token");
        using var db = _dbFactory.Create();
        var principal = await UserClaims.CreatePrincipalAsync(db, _providers, Scheme.Name, userId: sub);
        return principal == null ? AuthenticateResult.Fail("Unknown user") : AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }

    /// <summary>A missing, made-up or used token is refused (403): this scheme has no sign-in to ask for.</summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties) => HandleForbiddenAsync(properties);
}

/// <summary>Adds one "Permission:x" policy per permission that a module declares: claim permission = x.</summary>
public class PermissionPolicySetup : IConfigureOptions<AuthorizationOptions>
{
    private readonly IEnumerable<IModuleAuthorizationPermissionProvider> _providers;

    public PermissionPolicySetup(IEnumerable<IModuleAuthorizationPermissionProvider> providers)
    {
        _providers = providers;
    }

    public void Configure(AuthorizationOptions options)
    {
        foreach (var provider in _providers)
            foreach (var permission in provider.GetModulePermissions().Result.PermissionGroups.SelectMany(g => g.Permissions))
                options.AddPolicy(permission.PolicyName, policy => policy.RequireClaim("permission", permission.ClaimValue));
    }
}
