/*
 * A text in several languages, keyed by language name (such as "en-GB"). Reading a language that
 * has no text gives null.
 */
namespace Administration.Data.Models.Structure;

public class TranslatedProperty : Dictionary<string, string>
{
    public new string? this[string language]
    {
        get => TryGetValue(language, out var text) ? text : null;
        set => base[language] = value!;
    }
}
