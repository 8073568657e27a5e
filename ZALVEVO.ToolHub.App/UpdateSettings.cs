/*
 * Reads the update feed URL and channel from two environment variables, trimming values and
 * treating blank ones as unset so the built-in defaults apply. IsConfigured only checks that
 * FeedUrl is non-blank, which the default always satisfies when loaded this way.
 */
namespace ZALVEVO.ToolHub.App;

internal sealed record UpdateSettings(string FeedUrl, string Channel)
{
    public static UpdateSettings LoadFromEnvironment()
    {
        var feedUrl = GetTrimmedEnvironmentVariable("XK_TOOLHUB_UPDATE_FEED")
            ?? "https://downloads.example/toolhub";
        var channel = GetTrimmedEnvironmentVariable("XK_TOOLHUB_UPDATE_CHANNEL") ?? "stable";
        return new UpdateSettings(feedUrl, channel);
    }

    private static string? GetTrimmedEnvironmentVariable(string key)
    {
        var value = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(FeedUrl);
}
