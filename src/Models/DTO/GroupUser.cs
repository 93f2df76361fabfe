/*
 * Request shape pairing a group, a user and a role by id. Any id left null is left out of the
 * written JSON rather than sent as null.
 */
using System.Text.Json.Serialization;

namespace Administration.Data.Models.DTO;

public class GroupUser
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? GroupId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? UserId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? RoleId { get; set; }
}
