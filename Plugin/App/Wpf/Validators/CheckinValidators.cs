using FluentValidation;

namespace Plugin.App.Wpf.Validators;

/// <summary>A Yandex Pay quick check-in code: it starts with YAQR.</summary>
public class QuickCheckinValidator : AbstractValidator<string>
{
    public QuickCheckinValidator()
    {
        // The prefix match is case-sensitive, unlike the TOPPEN check. An empty string fails
        // NotEmpty.
        RuleFor(x => x).NotEmpty().Must(x => x.StartsWith("YAQR"));
    }
}

/// <summary>A Toppen check-in code: it starts with TOPPEN.</summary>
public class ToppenCheckinValidator : AbstractValidator<string>
{
    public ToppenCheckinValidator()
    {
        // The prefix is matched ignoring case, so "toppen…" passes as well.
        RuleFor(x => x).NotEmpty().Must(x => x.StartsWith("TOPPEN", System.StringComparison.OrdinalIgnoreCase));
    }
}
