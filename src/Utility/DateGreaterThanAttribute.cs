/*
 * Validation attribute requiring a DateTimeOffset property to be strictly later than another
 * property, named by string, on the same object.
 */
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Utility
{
    public class DateGreaterThanAttribute : ValidationAttribute
    {
        private readonly string _comparisonProperty;

        public DateGreaterThanAttribute(string comparisonProperty)
        {
            _comparisonProperty = comparisonProperty;
        }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            // The comparison property is found by reflection on the validated object's type; a
            // misspelt name throws instead of failing validation.
            var property = validationContext.ObjectType.GetProperty(_comparisonProperty);
            if (property == null)
            {
                throw new ArgumentException($"Property '{_comparisonProperty}' not found.");
            }

            var comparisonValue = property.GetValue(validationContext.ObjectInstance);

            // If either value is not a DateTimeOffset, including null, the check passes. Equal
            // values fail: an end of 10:00 against a start of 10:00 is invalid.
            if (value is DateTimeOffset dateValue && comparisonValue is DateTimeOffset comparisonDate)
            {
                if (dateValue <= comparisonDate)
                {
                    return new ValidationResult(ErrorMessage);
                }
            }

            return ValidationResult.Success;
        }
    }
}
