using System.Text.RegularExpressions;
using FluentValidation;

namespace Plugin.Sdk.Validators;

/// <summary>A Russian mobile number: 11 digits starting with 7 or 8 (an optional +, spaces, brackets and dashes allowed).</summary>
public class PhoneValidator : AbstractValidator<string>
{
    public PhoneValidator()
    {
        RuleFor(x => x).NotEmpty().Must(x => Regex.IsMatch(Regex.Replace(x, @"[\s()\-]", ""), @"^\+?[78]\d{10}$"));
    }
}

/// <summary>A card number: digits only, its length from <c>from</c> to <c>to</c>.</summary>
public class CardNumberRangeValidator : AbstractValidator<string>
{
    public CardNumberRangeValidator(int from, int to)
    {
        RuleFor(x => x).NotEmpty().Matches(@"^\d+$").Length(from, to);
    }
}
