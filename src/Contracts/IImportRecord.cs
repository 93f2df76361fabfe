/*
 * Marker for import rows, whose two default methods return null unless a record type supplies its
 * own.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IImportRecord
{
    public string? GetOrganisationSystemId()
    {
        return null;
    }
    public string? GetGroupSystemId()
    {
        return null;
    }
}
