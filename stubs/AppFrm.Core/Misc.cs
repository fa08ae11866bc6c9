// Stand-ins for small parts of the maker's framework (not served): audit log, property access, current
// user, endpoint validation markers.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace AppFrm.Core.AuditLogging
{
    public class AuditLogEventType
    {
        public string Name { get; private set; }
        public static AuditLogEventType Create(string name) => new() { Name = name };
    }

    public interface IAuditLogService
    {
        void CreateLog(AuditLogEventType eventType, string message);
    }

    /// <summary>Writes audit entries to the application log, naming the user.</summary>
    public class AuditLogService : IAuditLogService
    {
        private readonly ILogger<AuditLogService> _logger;
        private readonly IHttpContextAccessor _accessor;

        public AuditLogService(ILogger<AuditLogService> logger, IHttpContextAccessor accessor)
        {
            _logger = logger;
            _accessor = accessor;
        }

        public void CreateLog(AuditLogEventType eventType, string message) =>
            _logger.LogInformation("AUDIT {Event} by {User}: {Message}", eventType.Name, _accessor.HttpContext?.User.Identity?.Name, message);
    }
}

namespace AppFrm.Core.PropertyHelpers
{
    /// <summary>Reads named values of a row: a dictionary's entries or an object's properties.</summary>
    public class PropertyAccessor
    {
        private readonly object _target;

        public PropertyAccessor(object target)
        {
            _target = target;
        }

        public PropertyValue this[string name] => new(_target switch
        {
            IDictionary<string, object> dictionary => dictionary.TryGetValue(name, out var value) ? value : null,
            _ => _target.GetType().GetProperty(name)?.GetValue(_target)
        });
    }

    public record PropertyValue(object Value);
}

namespace AppFrm.Core.User
{
    public interface ICurrentUserProvider
    {
        ClaimsPrincipal User { get; }
    }

    public class CurrentUserProvider : ICurrentUserProvider
    {
        private readonly IHttpContextAccessor _accessor;

        public CurrentUserProvider(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }

        public ClaimsPrincipal User => _accessor.HttpContext?.User;
    }
}

namespace AppFrm.Core.Web.EndpointValidation
{
    /// <summary>Marks who may call an endpoint whose access is checked in its body.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class AuthorizedByAttribute : Attribute
    {
        public AuthorizedByAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
