/*
 * Reads and updates an organisation's terminology, either whole or one key in one language.
 * GetCurrentTerminology returns it as a map from key to translated text.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface ITerminologyDataService
{
    Task<Dictionary<string, TranslatedProperty>> GetCurrentTerminology(Guid organisationId);
    
    Task<Administration.Data.Models.Terminology> GetTerminology(Guid organisationId);

    Task<Administration.Data.Models.Terminology> UpdateTerminology(Guid organisationId, Administration.Data.Models.Terminology terminology);

    Task UpdateSingleTerminology(Guid organisationId, string terminologyKey, string language, string terminologyValue);
}
