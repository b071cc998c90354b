/*
 * Wraps validator classes as boolean checks for quick check-in codes, phone numbers and card
 * numbers, including a card check whose allowed length comes from a text range.
 */
using Plugin.App.Interfaces;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Extensions;

// ReSharper disable MergeSequentialChecks

namespace Plugin.App.Services;

/// <inheritdoc cref="IValidateService" />
public class ValidateService : IValidateService
{
    /// <inheritdoc />
    public bool QuickCheckin(string scannedCode) => new QuickCheckinValidator().Validate(scannedCode).IsValid;

    /// <inheritdoc />
    public bool Phone(string phoneNumber) => new Sdk.Wpf.Validators.PhoneValidator().Validate(phoneNumber).IsValid;

    /// <inheritdoc />
    public bool Card(string cardNumber) => new Sdk.Wpf.Validators.CardNumberValidator().Validate(cardNumber).IsValid;

    /// <inheritdoc />
    public bool Card(string cardNumber, string rangeCountChar)
    {
        // A range such as "8-12" gives min 8 and max 12, and a single value "10" gives min 0 and
        // max 10. A null range returns false, and any parts after the second are ignored.
        var charCounts = rangeCountChar?.Split('-');
        var minCount = charCounts is { Length: > 1 } ? charCounts[0].ToInt() : 0;
        if (charCounts != null)
        {
            var maxCount = charCounts is { Length: > 1 } ? charCounts[1].ToInt() : charCounts[0].ToInt();
            return new CardNumberRangeValidator(minCount, maxCount).Validate(cardNumber).IsValid;
        }

        return false;
    }
}
