/*
 * Downloads the tool catalog JSON from the feed set in UpdateSettings and returns its list of
 * tools, or an empty list when no feed is set.
 */
using System.Net.Http;
using System.Text.Json;
using ZALVEVO.ToolHub.Core.Tools;

namespace ZALVEVO.ToolHub.App.Services;

internal sealed class ToolCatalogService : IToolCatalogService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan CatalogTimeout = TimeSpan.FromSeconds(15);

    private readonly UpdateSettings settings;
    private readonly HttpClient httpClient;

    public ToolCatalogService(UpdateSettings settings)
    {
        this.settings = settings;
        // One client per service instance is reused for every request.
        httpClient = new HttpClient
        {
            Timeout = CatalogTimeout,
        };
    }

    public async Task<IReadOnlyList<ToolCatalogItem>> GetToolsAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(settings.FeedUrl))
        {
            return Array.Empty<ToolCatalogItem>();
        }

        var catalogUrl = BuildCatalogUrl(settings.FeedUrl);
        // Network and non-success HTTP responses surface as exceptions to the caller.
        await using var stream = await httpClient.GetStreamAsync(catalogUrl, cancellationToken).ConfigureAwait(false);
        var catalog = await JsonSerializer.DeserializeAsync<ToolCatalog>(stream, JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        return catalog?.Tools ?? [];
    }

    private static string BuildCatalogUrl(string feedUrl)
    {
        // Trailing slashes are trimmed first, so both base and base/ become
        // base/tools/catalog.json.
        return feedUrl.TrimEnd('/') + "/tools/catalog.json";
    }
}
