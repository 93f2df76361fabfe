using System.ComponentModel.DataAnnotations;
using Administration.Data.Models.Structure;

namespace Administration.Data.Utility
{
    /// <summary>
    /// StringLength for a translated text: each language's text must keep to the length.
    /// </summary>
    public class TranslatedStringLengthAttribute : StringLengthAttribute
    {
        public TranslatedStringLengthAttribute(int maximumLength) : base(maximumLength)
        {
        }

        public override bool IsValid(object? value)
        {
            return value is TranslatedProperty translated ? translated.Values.All(base.IsValid) : base.IsValid(value);
        }
    }
}
