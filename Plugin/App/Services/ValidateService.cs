/*
 * Checks scanned codes, phone numbers and card numbers with validator objects, returning only
 * whether each value is valid. Card reads its allowed length range from the remote plugin
 * configuration on every call.
 */
using System;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Validators;

namespace Plugin.App.Services;

public sealed class ValidateService : IValidateService
{
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    public ValidateService(RemoteConfigurationService<SailPlayPluginConfig> configurationService)
    {
        _configurationService = configurationService;
    }

    public bool ToppenCheckin(string scannedCode)
    {
        var validator = new ToppenCheckinValidator();

        var validationResult = validator.Validate(scannedCode);

        return validationResult.IsValid;
    }

    public bool QuickCheckin(string scannedCode)
    {
        var validator = new QuickCheckinValidator();

        var validationResult = validator.Validate(scannedCode);

        return validationResult.IsValid;
    }

    public bool Phone(string phoneNumber)
    {
        var validator = new PhoneValidator();

        var validateResult = validator.Validate(phoneNumber);

        return validateResult.IsValid;
    }

    public bool Card(string cardNumber)
    {
        // The configuration is read on each call, so a changed remote range applies to the next
        // check.
        var rangeCountCharCardNumber = _configurationService.Get().RangeCountCharCardNumber;

        if(string.IsNullOrEmpty(rangeCountCharCardNumber))
        {
            rangeCountCharCardNumber = "10";
        }

        // The range is either "from-to" or a single upper bound. For example, "8-12" gives from 8
        // and to 12, while "10", also the value used when the setting is empty, gives from 0 and
        // to 10.
        var rangeNumbers = rangeCountCharCardNumber?.Split('-');

        var from = rangeNumbers is { Length: > 1 } ? rangeNumbers[0].ToInt() : 0;

        if(rangeNumbers is not null)
        {
            var to = rangeNumbers is { Length: > 1 } ? rangeNumbers[1].ToInt() : rangeNumbers[0].ToInt();

            var validator = new CardNumberRangeValidator(from, to);

            var validateResult = validator.Validate(cardNumber);

            return validateResult.IsValid;
        }

        return false;
    }
}
