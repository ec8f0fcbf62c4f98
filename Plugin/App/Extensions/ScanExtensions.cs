using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Plugin.App.Models.Configs;

namespace Plugin.App.Extensions;

public static class ScanExtensions
{
    /// <summary>The value the configured scan rule picks out of the scan (its first group, if it has one); the trimmed scan otherwise.</summary>
    public static string UseScanRule(this string scanValue, SailPlayPluginConfig config)
    {
        var value = scanValue?.Trim() ?? "";
        // With no rule, the whole trimmed scan is used. A rule that does not match also falls back
        // to it instead of failing.
        var match = string.IsNullOrWhiteSpace(config.ScanRule) ? Match.Empty : Regex.Match(value, config.ScanRule);
        return !match.Success ? value : match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
    }

    /// <summary>The phone as SailPlay keeps it: 11 digits starting with 7.</summary>
    public static string NormalizePhoneNumber(this string phone)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // Only an 11-digit number starting with 8 is rewritten: "8 (912) 345-67-89" becomes
        // "79123456789". Any other digit string is returned unchanged.
        return digits.Length == 11 && digits[0] == '8' ? "7" + digits.Substring(1) : digits;
    }

    public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
}
