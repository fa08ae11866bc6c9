// Stand-in for the maker's framework registration (not served): framework DB, sign-in, tokens, users.
using AppFrm.Core.AuditLogging;
using AppFrm.Core.Authentication;
using AppFrm.Core.Entities;
using AppFrm.Core.EntityFramework;
using AppFrm.Core.FileDownloadTokens;
using AppFrm.Core.User;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AppFrm.Core;

public static class ServiceCollectionExtensions
{
    public const string UserHeaderScheme = "XUser";

    public static IServiceCollection AddAppFrmCore(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<CoreDbContextFactory>();
        services.AddSingleton<IDomainSpecificDbContextFactory<ICoreDbContext>>(sp => sp.GetRequiredService<CoreDbContextFactory>());
        services.AddSingleton<IFileDownloadTokenService, FileDownloadTokenService>();
        services.AddScoped<ICurrentUserProvider, CurrentUserProvider>();
        services.AddScoped<IAuditLogService, AuditLogService>();
        services.AddAuthentication(UserHeaderScheme)
            .AddScheme<AuthenticationSchemeOptions, UserHeaderAuthenticationHandler>(UserHeaderScheme, null)
            .AddScheme<AuthenticationSchemeOptions, UserHeaderAuthenticationHandler>("Negotiate", null)
            .AddScheme<AuthenticationSchemeOptions, FileDownloadTokenAuthenticationHandler>("FileDownloadToken", null);
        services.AddAuthorization();
        services.AddSingleton<IConfigureOptions<AuthorizationOptions>, PermissionPolicySetup>();
        return services;
    }

    /// <summary>Creates the framework DB and puts the users and roles of section "Users" into it.</summary>
    public static async Task SeedUsersAsync(IServiceProvider services, IConfiguration configuration)
    {
        using var db = services.GetRequiredService<CoreDbContextFactory>().Create();
        await db.Database.EnsureCreatedAsync();
        foreach (var section in configuration.GetSection("Users").GetChildren())
        {
            var user = await db.Users.FirstOrDefaultAsync(u => u.UserName == section.Key);
            if (user == null)
                db.Users.Add(user = new IdentityUser(section.Key));
            foreach (var roleName in section.Get<string[]>() ?? [])
            {
                var role = await db.Roles.FirstOrDefaultAsync(r => r.Name == roleName) ?? db.Roles.Local.FirstOrDefault(r => r.Name == roleName);
                if (role == null)
                    db.Roles.Add(role = new CoreRole { Name = roleName, NormalizedName = roleName.ToUpperInvariant() });
                if (!await db.UserRoles.AnyAsync(ur => ur.UserId == user.Id && ur.RoleId == role.Id))
                    db.UserRoles.Add(new IdentityUserRole<string> { UserId = user.Id, RoleId = role.Id });
            }
            await db.SaveChangesAsync();
        }
    }
}
