// Stand-in for AppFrm.Core.FileDownloadTokens of the maker's framework (not served): one-time download
// tokens, kept in memory, and the FileDownloadToken authentication scheme that signs a request in as
// the token's user.
using System.Collections.Concurrent;

namespace AppFrm.Core.FileDownloadTokens;

public interface IFileDownloadTokenService
{
    Task<Guid> CreateToken(string purpose, string parameter, string sub);
    Task<FileDownloadTokenValidationResult> ValidateToken(Guid token, string purpose, string parameter);
    /// <summary>The user id a token was made for, without using the token up; null when unknown.</summary>
    string GetTokenUser(Guid token);
}

public class FileDownloadTokenValidationResult
{
    public bool IsValid { get; set; }
}

public class FileDownloadTokenService : IFileDownloadTokenService
{
    private record Entry(string Purpose, string Parameter, string Sub, DateTime ExpiresAt);

    private readonly ConcurrentDictionary<Guid, Entry> _tokens = new();

    public Task<Guid> CreateToken(string purpose, string parameter, string sub)
    {
        var token = Guid.NewGuid();
        _tokens[token] = new Entry(purpose, parameter, sub, DateTime.UtcNow.AddMinutes(10));
        return Task.FromResult(token);
    }

    public Task<FileDownloadTokenValidationResult> ValidateToken(Guid token, string purpose, string parameter)
    {
        var valid = _tokens.TryRemove(token, out var entry)
            && entry.Purpose == purpose && entry.Parameter == parameter && entry.ExpiresAt > DateTime.UtcNow;
        return Task.FromResult(new FileDownloadTokenValidationResult { IsValid = valid });
    }

    public string GetTokenUser(Guid token) =>
        _tokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTime.UtcNow ? entry.Sub : null;
}
