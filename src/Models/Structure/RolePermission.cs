/*
 * Role permissions as power-of-two flags, so several combine into one value by bitwise OR.
 */
namespace Administration.Data.Models.Structure
{
    [Flags]
    public enum RolePermission
    {
        None = 0,
        Administration = 1,
        Student = 2,
        EpadViewAsSelf = 4,
        EpadViewAsOther = 8,
        SelfReports = 16,
        GroupReports = 32,
        OrganisationReports = 64
    }
}
