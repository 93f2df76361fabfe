/*
 * Picks the database connection string for the current request. Outside an HTTP request it falls
 * back to the configured default. Inside one it reads the optional shortcode and referer headers
 * and asks the tenant application settings provider to map them to a connection string. The sync
 * method blocks on the same async lookup that the async method awaits, so both give the same
 * answer for the same request.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Synemex.Security.B2C.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System.Threading.Tasks;

namespace Administration.Data.Providers
{
    public class DynamicConnectionStringProvider : IDynamicConnectionStringProvider
    {
        public const string ShortcodeHeaderKey = "shortcode";

        public const string RefererHeaderKey = "referer";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITenantApplicationSettingsProvider _applicationSettingsProvider;
        private readonly string _defaultConnectionString;

        public DynamicConnectionStringProvider(
            IHttpContextAccessor httpContextAccessor,
            ITenantApplicationSettingsProvider applicationSettingsProvider,
            IOptions<DynamicConnectionStringOptions> options)
        {
            _httpContextAccessor = httpContextAccessor;
            _applicationSettingsProvider = applicationSettingsProvider;
            // Read once at construction and used for every call made outside an HTTP request.
            _defaultConnectionString = options.Value.DefaultConnectionString;
        }

        public string GetConnectionString()
        {
            // No HttpContext exists outside a request, for example in background work, so there
            // are no headers to route on and the configured default is returned.
            if (_httpContextAccessor.HttpContext is null)
            {
                return _defaultConnectionString;
            }

            string? referer = null;
            string? shortcode = null;

            // Each header is read only when present, so a missing header reaches the lookup as
            // null rather than as an empty value, and both may be null at once.
            if (_httpContextAccessor.HttpContext.Request.Headers.ContainsKey(ShortcodeHeaderKey))
            {
                shortcode = _httpContextAccessor.HttpContext.Request.Headers[ShortcodeHeaderKey];
            }

            if (_httpContextAccessor.HttpContext.Request.Headers.ContainsKey(RefererHeaderKey))
            {
                referer = _httpContextAccessor.HttpContext.Request.Headers[RefererHeaderKey];
            }

            // Blocks the calling thread on the async lookup so the synchronous API can share it.
            return _applicationSettingsProvider.GetConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode)
                .GetAwaiter().GetResult();
        }

        public async Task<string> GetConnectionStringAsync()
        {
            if (_httpContextAccessor.HttpContext is null)
            {
                return _defaultConnectionString;
            }

            string? referer = null;
            string? shortcode = null;

            if (_httpContextAccessor.HttpContext.Request.Headers.ContainsKey(ShortcodeHeaderKey))
            {
                shortcode = _httpContextAccessor.HttpContext.Request.Headers[ShortcodeHeaderKey];
            }

            if (_httpContextAccessor.HttpContext.Request.Headers.ContainsKey(RefererHeaderKey))
            {
                referer = _httpContextAccessor.HttpContext.Request.Headers[RefererHeaderKey];
            }

            return await _applicationSettingsProvider.GetConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);
        }
    }
}
