/*
 * Exposes scanner operations by turning each call into a command for a separate scanner process,
 * sending it through the shared pipe client and mapping the reply into a result or a scan-protocol
 * response. Queries for capabilities, scanners and status return empty default objects when the
 * reply lacks data. Opening a session records a new session id and the scanner name in instance
 * fields, and closing a session clears them. Every method passes its cancellation token through to
 * the pipe call.
 */
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Service.Interfaces;
using RALDANO.ScannerBridge.Service.Middleware;
namespace RALDANO.ScannerBridge.Service.Services;
public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    public async Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string sourceName, CancellationToken cancellationToken)
    {
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.GetCapabilities,
            SourceName = sourceName
        };
        var response = await namedPipeClient.SendCommandAsync(command, cancellationToken);
        // When the reply carries no capabilities, a default-constructed object is returned instead
        // of null, so callers never need a null check.
        return response.Capabilities ?? new RALDANOScannerCapabilities();
    }
    public async Task<List<RALDANOScannerInfo>> GetScannersAsync(CancellationToken cancellationToken)
    {
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.GetScanners
        };
        var response = await namedPipeClient.SendCommandAsync(command, cancellationToken);
        // If the reply has no source list, an empty list is returned rather than null.
        return response.AvailableSources ?? new List<RALDANOScannerInfo>();
    }
    /// <summary>
    /// Gets the current scanner status including detailed attributes.
    /// </summary>
    public async Task<RALDANOScannerStatus> GetScannerStatusAsync(string sourceName, CancellationToken cancellationToken)
    {
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.GetStatus,
            ActivationKey = sourceName  // Pass scanner name as ActivationKey for status query
        };
        var response = await namedPipeClient.SendCommandAsync(command, cancellationToken);
        // A reply without status data yields a default status object, not null.
        return response.ScannerStatus ?? new RALDANOScannerStatus();
    }
    /// <summary>
    /// Opens a scanner session for scanning operations.
    /// </summary>
    public async Task<RALDANOTwainDirectResponse> OpenScannerSessionAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        var scannerName = request.Params?.Scanner;
        // This covers a missing Params object as well as an empty scanner name, and it fails
        // before anything is sent to the scanner process.
        if (string.IsNullOrEmpty(scannerName))
        {
            return CreateFailureResponse(request, "kMissingScanner", "Scanner name is required.");
        }
        var openSessionCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.OpenScanner,
            SourceName = scannerName
        };
        var response = await namedPipeClient.SendCommandAsync(openSessionCommand, cancellationToken);
        if (response.Success)
        {
            // Store active session state
            sessionId = Guid.NewGuid().ToString();
            lastScannerName = scannerName;
            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = "ok",
                    Session = new RALDANOTwainDirectSession
                    {
                        SessionId = sessionId,
                        State = "active",
                        Status = new RALDANOTwainDirectSessionStatus
                        {
                            Success = true
                        }
                    }
                }
            };
        }
        else
        {
            // Every failed open is reported with the session-conflict code whatever the cause,
            // using the reply's message when there is one and a generic text otherwise.
            return CreateFailureResponse(request, RALDANOErrorCodes.ScannerSessionConflict, response.Message ?? "Failed to open scanner session.");
        }
    }
    /// <summary>
    /// Closes the current scanner session.
    /// </summary>
    public async Task<RALDANOTwainDirectResponse> CloseScannerSessionAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        var closeSessionCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.CloseScanner
        };
        // The reply is not inspected, so the response reports success whenever the send returns.
        // If the send throws, the exception propagates and the session fields below stay set.
        await namedPipeClient.SendCommandAsync(closeSessionCommand, cancellationToken);
        // Clear local session state
        sessionId = null;
        lastScannerName = null;
        // The closed-session response carries no session id, because the local id has just been
        // cleared.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "ok",
                Session = new RALDANOTwainDirectSession
                {
                    State = "closed"
                }
            }
        };
    }
    /// <summary>
    /// Scans a document.
    /// </summary>
    public async Task<RALDANOTwainDirectResponse> ScanDocumentAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        var scanCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.Scan
        };
        var response = await namedPipeClient.SendCommandAsync(scanCommand, cancellationToken);
        // Success is copied from the reply. Any failure is reported with the code kScanInProgress,
        // whatever the reply's message says.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = response.Success,
                Code = response.Success ? "ok" : "kScanInProgress"
            }
        };
    }
}
