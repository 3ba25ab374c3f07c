/*
 * Lists the serial port names the operating system reports, optionally keeping only names that
 * contain a filter substring, and checks whether one named port exists. FindAndUpdateComPortAsync
 * calls DetectAvailableComPortsAsync, takes the first match, then reads the current configuration
 * from the configuration service and saves it back through that same service. Every method catches
 * its own exceptions, logs them, and returns an empty or partial list or false, so callers never
 * receive a throw. The port lookups run synchronously, and their Task results are already complete
 * when returned.
 */
using RALDANO.ScannerBridge.Service.Interfaces;
using RALDANO.ScannerBridge.Service.Middleware;
using Microsoft.Extensions.Logging;
using System.IO.Ports;

namespace RALDANO.ScannerBridge.Service.Services;

public class RALDANOComPortDetectionService : IASWCNComPortDetectionService
{
    private readonly ILogger<RALDANOComPortDetectionService> _logger;
    private readonly IASWCNConfigurationService _configService;

    public RALDANOComPortDetectionService(
        ILogger<RALDANOComPortDetectionService> logger,
        IASWCNConfigurationService configService)
    {
        _logger = logger;
        _configService = configService;
    }

    /// <summary>
    /// Detects available COM ports, optionally filtering by name (e.g., "CP210")
    /// </summary>
    public Task<List<string>> DetectAvailableComPortsAsync(string? filter = null)
    {
        // Created outside the try, so a failure partway through the loop still returns the ports
        // collected up to that point instead of nothing.
        var ports = new List<string>();
        
        try
        {
            _logger.LogInformation("Detecting available COM ports");
            
            // Get all available serial port names
            var portNames = SerialPort.GetPortNames();
            
            // A null or empty filter keeps every port. Otherwise the test is a case-insensitive
            // substring match, so "cp210" keeps any name that contains "CP210".
            foreach (var portName in portNames)
            {
                // If filter is specified, only include ports with matching names
                if (string.IsNullOrEmpty(filter) || 
                    portName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    ports.Add(portName);
                    _logger.LogDebug($"Found COM port: {portName}");
                }
            }
            
            _logger.LogInformation($"Detected {ports.Count} COM port(s)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting COM ports");
        }

        return Task.FromResult(ports);
    }

    /// <summary>
    /// Checks if a specific COM port exists on the system
    /// </summary>
    public Task<bool> IsComPortAvailableAsync(string portName)
    {
        try
        {
            // The lookup is re-read on every call rather than cached, so ports plugged in or
            // removed since the last call are reflected.
            var availablePorts = SerialPort.GetPortNames();
            // Compares the whole name and ignores case, so "com3" is found when the system reports
            // "COM3". A partial name such as "COM" does not match.
            var isAvailable = availablePorts.Any(p => 
                p.Equals(portName, StringComparison.OrdinalIgnoreCase));
            
            _logger.LogDebug($"COM port {portName} availability: {isAvailable}");
            
            return Task.FromResult(isAvailable);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error checking availability of {portName}");
            // An error while reading port names is treated as "not available" and is not passed to
            // the caller.
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Finds and updates the COM port in configuration, preferring ports that match the filter
    /// </summary>
    public async Task<bool> FindAndUpdateComPortAsync(string? filter = "CP210")
    {
        try
        {
            _logger.LogInformation("Searching for matching COM port to update configuration");
            
            var availablePorts = await DetectAvailableComPortsAsync(filter);
            
            // With the default filter this branch is taken when no port name contains "CP210".
            // Nothing is saved in that case.
            if (availablePorts.Count == 0)
            {
                _logger.LogWarning($"No COM ports found matching filter '{filter}'. Keeping existing configuration.");
                return false;
            }

            // Update configuration with the first matching port
            var selectedPort = availablePorts.First();
            // First() cannot throw above, because the empty case has already returned. The port
            // order is whatever GetPortNames produced.
            var currentConfig = _configService.GetCurrentConfiguration();
            
            _logger.LogInformation($"Auto-detected COM port: {selectedPort}. Current config: {currentConfig.ComPort}");
            
            // Save the auto-detected port
            currentConfig.ComPort = selectedPort;
            await _configService.SaveConfigurationAsync(currentConfig);
            
            _logger.LogInformation($"Configuration updated with detected COM port: {selectedPort}");
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding and updating COM port");
            return false;
        }
    }
}
