/*
 * Lists group types for one organisation or across all of them.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IGroupTypeDataService
{
    Task<List<GroupType>> GetGroupTypes(Guid organisationId);

    Task<List<GroupType>> GetAllGroupTypes();
}
