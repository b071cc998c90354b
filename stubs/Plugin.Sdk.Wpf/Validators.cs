// Stand-in for the maker's Plugin.Sdk.Wpf validators (FluentValidation): written from the plug-in's calls.
using FluentValidation;
using FluentValidation.Results;

namespace Plugin.Sdk.Wpf.Validators
{
    /// Телефон: 11 цифр, первая 7 или 8, с «+» в начале или без.
    public class PhoneValidator : AbstractValidator<string>
    {
        public PhoneValidator()
        {
            RuleFor(x => x).NotEmpty().Matches(@"^\+?[78][0-9]{10}$").OverridePropertyName("Phone")
                .WithMessage("Номер телефона должен содержать 11 цифр и начинаться с 7 или 8.");
        }

        protected override bool PreValidate(ValidationContext<string> context, ValidationResult result)
            => NotNull(context, result, "Phone");

        internal static bool NotNull(ValidationContext<string> context, ValidationResult result, string name)
        {
            if (context.InstanceToValidate != null)
                return true;
            result.Errors.Add(new ValidationFailure(name, "Значение не задано."));
            return false;
        }
    }

    /// Номер карты: только цифры, не пустой.
    public class CardNumberValidator : AbstractValidator<string>
    {
        public CardNumberValidator()
        {
            RuleFor(x => x).NotEmpty().Matches("^[0-9]+$").OverridePropertyName("Card")
                .WithMessage("Номер карты должен состоять только из цифр.");
        }

        protected override bool PreValidate(ValidationContext<string> context, ValidationResult result)
            => PhoneValidator.NotNull(context, result, "Card");
    }
}
