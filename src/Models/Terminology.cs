/*
 * An organisation's terms: each key maps a language to the term's text in it. Default holds the
 * terms that a new tenant starts with, keyed by the name of the parameter that carries each.
 */
namespace Administration.Data.Models;

public class Terminology : Dictionary<string, Dictionary<string, TerminologyItem>>
{
    public static readonly IReadOnlyDictionary<string, string> Default = new Dictionary<string, string>
    {
        ["Organisation"] = "Organisation",
        ["Group"] = "Group",
        ["GroupType"] = "Group Type",
        ["User"] = "User",
        ["Role"] = "Role"
    };
}

public class TerminologyItem
{
    public string Value { get; set; }
}
