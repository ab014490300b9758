using CustomQuickChats.Utilities;

namespace CustomQuickChats.Tests;

public sealed class UtilitiesTests
{
    [Theory]
    [InlineData("1.4.0-beta.2", "1.4.0", true)]
    [InlineData("1.4.0", "1.4.0-beta.2", false)]
    [InlineData("1.4.0-beta.2", "1.4.0-beta.10", true)]
    [InlineData("v1.3.9", "1.4.0", true)]
    [InlineData("1.10.0", "V1.9.0", false)]
    [InlineData("1.4", "1.4.0", false)]
    [InlineData("1.4.0+abc", "1.4.0", false)]
    public void IsVersionOlderThan_OrdersVersions(string a, string b, bool expected) =>
        Assert.Equal(expected, AppVersion.IsVersionOlderThan(a, b));

    [Fact]
    public void VersionLines_ShowTheStableLineOnlyOnTheBetaChannel()
    {
        // A version already prefixed with "v" is not given a second one. The stable line appears
        // only when the first argument is true.
        Assert.Equal(
            "Current version: v1.3.0\nLatest version: v1.3.0",
            AppVersion.BuildUpdatesStatusVersionLines(false, "1.3.0", "v1.3.0", "1.2.0"));
        Assert.Equal(
            "Current version: v1.4.0-beta.1\nLatest version: v1.4.0-beta.2\nLatest stable version: v1.3.0",
            AppVersion.BuildUpdatesStatusVersionLines(true, "1.4.0-beta.1", "1.4.0-beta.2", "1.3.0"));
        Assert.Equal(
            "Current version: v1.3.0\nNew version: v1.4.0",
            AppVersion.BuildUpdateAvailableVersionLines(false, "1.3.0", "1.4.0", "1.4.0"));
        Assert.EndsWith(
            "Latest stable version: v1.3.0",
            AppVersion.BuildUpdateAvailableVersionLines(true, "1.3.0", "1.4.0-beta.1", "1.3.0"));
    }

    [Theory]
    [InlineData("Keyboard", 0, "holding")]
    [InlineData("Controller", 2, "double-pressing")]
    public void InstructionText_TakesTheCountOfThePreferredInputMode(string mode, int expectedCount, string expectedWord)
    {
        // The input mode picks which of the two counts applies: Keyboard takes 0 ("holding"),
        // Controller takes 2 ("double-pressing").
        var count = QuickChatInstructionText.ResolveSecondaryMenuActivationCountForInstructions(mode, 0, 2);

        Assert.Equal(expectedCount, count);
        Assert.Contains(expectedWord, QuickChatInstructionText.DescribeSecondaryChatInstruction(count));
    }
}
