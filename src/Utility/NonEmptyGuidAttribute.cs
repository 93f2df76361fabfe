/*
 * Validation attribute that fails for Guid.Empty and also for any value that is not a Guid,
 * including null.
 */
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Utility
{
    public class NonEmptyGuidAttribute : ValidationAttribute
    {
        public override bool IsValid(object? value)
        {
            if (value is Guid guid)
            {
                return guid != Guid.Empty;
            }
            return false;
        }

        public override string FormatErrorMessage(string name)
        {
            // The name is the member's display name, which gives a message such as "OrganisationId
            // cannot be empty.".
            return $"{name} cannot be empty.";
        }
    }
}
