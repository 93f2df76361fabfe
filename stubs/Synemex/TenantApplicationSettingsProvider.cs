// Stand-in for the maker's tenant application settings package (not served): maps a shortcode,
// else the referer's host, to a connection string from settings, else the default one.
using Microsoft.Extensions.Options;

namespace Synemex.Security.B2C.Contracts;

public interface ITenantApplicationSettingsProvider
{
    Task<string> GetConnectionStringFromReplyUrlOrShortCodeAsync(string? replyUrl, string? shortCode);
}

public class TenantApplicationSettingsOptions
{
    /// <summary>Connection strings keyed by shortcode or by host name.</summary>
    public Dictionary<string, string> ConnectionStrings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string DefaultConnectionString { get; set; } = "";
}

public class TenantApplicationSettingsProvider : ITenantApplicationSettingsProvider
{
    private readonly TenantApplicationSettingsOptions _options;

    public TenantApplicationSettingsProvider(IOptions<TenantApplicationSettingsOptions> options)
    {
        _options = options.Value;
    }

    public Task<string> GetConnectionStringFromReplyUrlOrShortCodeAsync(string? replyUrl, string? shortCode)
    {
        if (!string.IsNullOrEmpty(shortCode) && _options.ConnectionStrings.TryGetValue(shortCode, out var byCode))
        {
            return Task.FromResult(byCode);
        }
        if (Uri.TryCreate(replyUrl, UriKind.Absolute, out var uri) && _options.ConnectionStrings.TryGetValue(uri.Host, out var byHost))
        {
            return Task.FromResult(byHost);
        }
        return Task.FromResult(_options.DefaultConnectionString);
    }
}
