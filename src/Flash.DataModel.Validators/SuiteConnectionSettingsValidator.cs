/*
 * Checks the suite connection settings: host, instrument path and port. A missing or blank host or
 * path throws right away with a "required" message. Otherwise all three are checked and any
 * failure raises one SuiteConnectionSettingException with INVALID_SUITE_PARAMETERS_CODE. Host
 * checking tries three shapes in turn: single word, all digits and dots, or general host name. A
 * new Regex is built on each call. ValidateUrl only checks that the URL is not blank.
 */
using System.Text.RegularExpressions;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Suite;

namespace Flash.DataModel.Validators;

public class SuiteConnectionSettingsValidator
{
    /// <summary>
    /// Needs the trailing slash: "instrument/v1/" passes, "instrument/v1" fails.
    /// </summary>
    private const string INSTRUMENT_REGEX = @"^instrument/v\d+/$";

    private const string POSSIBLE_IP_ADDRESS_REGEX = @"^(\d+\.)*\d+$";

    private const string IP_VALIDATION_REGEX =
        @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";

    private const string SINGLE_WORD_REGEX = @"^[\w-]+$";

    private const string SINGLE_WORD_HOSTNAME_REGEX = "^(localhost|simulation)$";

    /// <summary>
    /// Dash-joined labels, optional dot-separated parts, then optional "/" path segments, none
    /// starting with a dash. For example "example.com/api" passes.
    /// </summary>
    private const string HOST_REGEX = @"^(?!-)[A-Za-z0-9_]{1,256}(?:-[A-Za-z0-9_]{1,256})*" +
                                      @"(?:\.(?!-)[A-Za-z0-9]+(?:-[A-Za-z0-9]+)*)*" +
                                      @"(?:\/(?![-\/])[A-Za-z0-9_]+(?:-[A-Za-z0-9_]+)*" +
                                      @"(?:\/(?![-\/])[A-Za-z0-9_]+(?:-[A-Za-z0-9_]+)*)*)?$";

    public void Validate(string address, string instrumentPath, int? portNumber)
    {
        var isHostNameOk = ValidateHostName(address, "Host");
        var isInstrumentPath = ValidateWithRegex(instrumentPath, INSTRUMENT_REGEX, "InstrumentPath");
        var isPortCorrect = PortValidator(portNumber);

        // The host and path checks run before this test and throw on blank input, so a bad port is
        // only reported once both are present.
        if (!(isHostNameOk && isInstrumentPath) || !isPortCorrect)
        {
            throw new SuiteConnectionSettingException("SuiteConnectionSettings are incorrect",
                ServiceResponseCode.INVALID_SUITE_PARAMETERS_CODE);
        }
    }

    public void ValidateUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new SuiteConnectionSettingException("Suite url is required",
                ServiceResponseCode.INVALID_SUITE_PARAMETERS_CODE);
        }
    }

    private bool ValidateHostName(string input, string field)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new SuiteConnectionSettingException($"Suite {field} is required",
                ServiceResponseCode.INVALID_SUITE_PARAMETERS_CODE);
        }

        var singleWordRegex = new Regex(SINGLE_WORD_REGEX, RegexOptions.IgnoreCase);
        // \w covers digits too, so "1234" lands here and is rejected. Only "localhost" or
        // "simulation", in any case, pass as single words.
        if (singleWordRegex.IsMatch(input))
        {
            var isMatchingSingleWordHostname = new Regex(SINGLE_WORD_HOSTNAME_REGEX, RegexOptions.IgnoreCase);
            return isMatchingSingleWordHostname.IsMatch(input);
        }

        var possibleIpRegex = new Regex(POSSIBLE_IP_ADDRESS_REGEX, RegexOptions.IgnoreCase);
        if (possibleIpRegex.IsMatch(input))
        {
            var regex = new Regex(IP_VALIDATION_REGEX, RegexOptions.IgnoreCase);
            return regex.IsMatch(input);
        }

        var hostRegex = new Regex(HOST_REGEX, RegexOptions.IgnoreCase);
        return hostRegex.IsMatch(input);
    }

    private bool ValidateWithRegex(string input, string regexPattern, string field)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new SuiteConnectionSettingException($"Suite {field} is required",
                ServiceResponseCode.INVALID_SUITE_PARAMETERS_CODE);
        }

        var regex = new Regex(regexPattern, RegexOptions.IgnoreCase);
        return regex.IsMatch(input);
    }

    private bool PortValidator(int? portNumber)
    {
        // Null, 0 and anything above 65535 fail, so the valid range is 1 to 65535.
        return portNumber is > 0 and <= 65535;
    }
}
