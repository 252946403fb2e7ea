/*
 * Table-driven checks of the launcher's static helpers for command-line quoting, msiexec arguments
 * and language choice, each case pairing one input with its exact output.
 */
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Backslashes before a quote are doubled and the quote escaped, so two backslashes then a
    /// quote become five backslashes then a quote; trailing backslashes are doubled before the
    /// closing quote.
    /// </summary>
    [Theory]
    [InlineData("a\\\\\"b", "\"a\\\\\\\\\\\"b\"")]
    [InlineData("C:\\dir\\\\", "\"C:\\dir\\\\\\\\\"")]
    [InlineData("a b", "\"a b\"")]
    public void QuoteFollowsTheWindowsRules(string value, string expected)
    {
        Assert.Equal(expected, InstallerLauncher.Quote(value));
    }

    /// <summary>
    /// /qn passes unchanged, text with a space is quoted whole, NAME=value quotes only the value
    /// and doubles its quotes, and an empty name is quoted whole.
    /// </summary>
    [Theory]
    [InlineData("/qn", "/qn")]
    [InlineData("/l*v C:\\setup.log", "\"/l*v C:\\setup.log\"")]
    [InlineData("NAME=a\"b", "NAME=\"a\"\"b\"")]
    [InlineData("=value", "\"=value\"")]
    public void MsiArgumentPassesSwitchesAndQuotesTheRest(string value, string expected)
    {
        Assert.Equal(expected, InstallerLauncher.MsiArgument(value));
    }

    /// <summary>
    /// pt-BR keeps its neutral part pt, while ja-JP and an unknown name both give en.
    /// </summary>
    [Theory]
    [InlineData("pt-BR", "pt")]
    [InlineData("ja-JP", "en")]
    [InlineData("no-such-culture", "en")]
    public void SelectLanguageFallsBackToEnglish(string cultureName, string expected)
    {
        Assert.Equal(expected, InstallerLauncher.SelectLanguage(cultureName));
    }

    /// <summary>
    /// nl is returned as is, while it falls back to en.
    /// </summary>
    [Theory]
    [InlineData("nl", "nl")]
    [InlineData("it", "en")]
    public void AvailableLanguageNeedsAnEmbeddedTransform(string language, string expected)
    {
        Assert.Equal(expected, InstallerLauncher.AvailableLanguage(language));
    }
}
