/*
 * FluentValidation rules for guest codes: a quick check-in code and a card number within a length
 * range. Both validators turn a null string into a single failure before any rule runs.
 */
using FluentValidation;
using FluentValidation.Results;

namespace Plugin.App.Wpf.Validators
{
    /// <summary> Код быстрого чекина: "QC:" и телефон или номер карты гостя </summary>
    public class QuickCheckinValidator : AbstractValidator<string>
    {
        public const string Prefix = "QC:";

        public QuickCheckinValidator()
        {
            // After "QC:" comes an optional plus and then digits only, so "QC:+123" and "QC:4567"
            // pass and "QC:" and "QC:12a" fail.
            RuleFor(code => code).NotEmpty().Matches(@"^QC:\+?\d+$");
        }

        protected override bool PreValidate(ValidationContext<string> context, ValidationResult result) => NotNull(context, result);

        /// <summary>
        /// Returning false from PreValidate makes FluentValidation skip the rules, so the result
        /// holds only this failure, which has an empty property name.
        /// </summary>
        internal static bool NotNull(ValidationContext<string> context, ValidationResult result)
        {
            if (context.InstanceToValidate != null)
            {
                return true;
            }

            result.Errors.Add(new ValidationFailure(string.Empty, "Значение не задано."));
            return false;
        }
    }

    /// <summary> Номер карты: только цифры, от minCount до maxCount символов </summary>
    public class CardNumberRangeValidator : AbstractValidator<string>
    {
        public CardNumberRangeValidator(int minCount, int maxCount)
        {
            // Length is inclusive at both ends, so with 6 and 8 "1234567" passes and "12345"
            // fails.
            RuleFor(card => card).NotEmpty().Matches(@"^\d+$").Length(minCount, maxCount);
        }

        protected override bool PreValidate(ValidationContext<string> context, ValidationResult result) => QuickCheckinValidator.NotNull(context, result);
    }
}
