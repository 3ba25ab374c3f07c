/*
 * Keeps the service configuration as JSON in serviceconfig.json under the content root, and reads
 * it back from there; a missing file gives an empty configuration.
 */
using System.Text.Json;

namespace RALDANO.ScannerBridge.Service.Middleware;

public class RALDANOConfigurationService : IASWCNConfigurationService
{
    private readonly string _path;

    public RALDANOConfigurationService(IHostEnvironment environment)
    {
        _path = Path.Combine(environment.ContentRootPath, "serviceconfig.json");
    }

    public RALDANOServiceConfiguration GetCurrentConfiguration()
    {
        if (!File.Exists(_path))
            return new RALDANOServiceConfiguration();

        return JsonSerializer.Deserialize<RALDANOServiceConfiguration>(File.ReadAllText(_path)) ?? new RALDANOServiceConfiguration();
    }

    public Task SaveConfigurationAsync(RALDANOServiceConfiguration configuration) =>
        File.WriteAllTextAsync(_path, JsonSerializer.Serialize(configuration));
}
