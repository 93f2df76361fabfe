/*
 * Holds shared string constants naming properties and keys for users, groups, organisations,
 * roles, terminology and id lists, so every caller uses one spelling.
 */
namespace Administration.Data.Utility;

public static class Strings
{
    /// <summary>
    /// Being const, these values are copied into calling assemblies at compile time, so changing
    /// one needs those callers rebuilt.
    /// </summary>
    public const string pProperties = "properties";
    public const string pCustomProperties = "customProperties";
    public const string pParentId = "parentId";
    public const string pOrganisation = "organisation";
    public const string pOrganisationId = "organisationId";
    public const string pOrganisationReference = "organisationReference";
    /// <summary>
    /// Unlike the other values this one begins with a capital letter, so any case-sensitive match
    /// must use this exact spelling.
    /// </summary>
    public const string pSystemId = "SystemId";
    public const string pUserId = "userId";
    public const string pUser = "user";
    public const string pUsers = "users";
    public const string pGroupId = "groupId";
    public const string pGroup = "group";
    public const string pGroupReference = "groupReference";
    public const string pGroupTypeId = "groupTypeId";
    public const string pGroupType = "groupType";
    public const string pRoleId = "roleId";
    public const string pRole = "role";
    public const string pTerminology = "terminology";
    public const string pTerminologyKey = "terminologyKey";
    public const string pTerminologyLanguage = "terminologyLanguage";
    public const string pTerminologyValue = "terminologyValue";
    public const string pIds = "ids";
    public const string pEmail = "email";
}
