// Stand-in for the maker's tenant localisation model (not served): one language of a tenant.
namespace Synemex.Tenant.Core.Models;

public class LocalizationModel
{
    public string Name { get; set; } = "";

    public string CountryCode { get; set; } = "";

    public string LanguageCode { get; set; } = "";

    public bool Default { get; set; }

    public int TextDirection { get; set; }
}
