/*
 * Routes each session request to a handler chosen by its lowercased method name, times the call,
 * and turns any thrown exception into a failure response so it never reaches the caller. A null
 * method becomes an empty string and falls to the default arm. Names that match no arm get an
 * "UnknownMethod" failure without calling any handler. The session query reads the scanner status
 * and reports the current session id, with state "capturing" while the scanner is busy and "ready"
 * otherwise.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>
/// Orchestrates scan lifecycle by interpreting TWAIN Direct style requests.
/// </summary>
public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    /// <summary>
    /// Dispatch a TWAIN Direct request to the handler for its method.
    /// </summary>
    /// <param name="request">TWAIN Direct request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>TWAIN Direct response or failure details.</returns>
    public async Task<RALDANOTwainDirectResponse> HandleRequestAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Starting scan request", request.Method);
        // Started before dispatch, so the elapsed time includes every awaited handler call.
        var stopwatch = Stopwatch.StartNew();

        // Interpret TWAIN Direct TDv1 method name.
        string method = (request.Method ?? "").ToLowerInvariant();

        // Any exception from a handler, including OperationCanceledException when the token is
        // cancelled, is caught below and returned as an "InternalError" failure carrying the
        // exception message.
        try
        {
            // Switch on the TWAIN Direct method
            RALDANOTwainDirectResponse response = method switch
            {
                "createsession" => await CreateSessionResponse(request, cancellationToken),
                "closesession" => await CreateEndResponse(request, cancellationToken),
                "daapplicationevent" => await HandleTwainDirectRequestAsync(request, cancellationToken),
                "getsession" => await GetSessionResponse(request, cancellationToken),
                "readblock" => await ReadImageBlockAsync(request, cancellationToken),
                "resetsession" => await CreateResetSessionResponse(request, cancellationToken),
                "setupsessionimageinfo" => await CreateSuccessResponse(request, cancellationToken),
                "setupsessiontransferinfo" => await CreateStatusResponse(request, cancellationToken),
                "startcapturing" => await OnScanAsync(request, cancellationToken),
                "stopcapturing" => await HandleTwainDirectRequestAsync(request, cancellationToken),
                _ => CreateFailureResponse(request, "UnknownMethod", $"Unknown method: {request.Method}")
            };

            // Logged only when the handler finishes without throwing. The stopwatch is read here,
            // before the finally block stops it.
            logger.LogInformation(
                "Scan request {Method} completed in {ElapsedMs}ms",
                request.Method,
                stopwatch.ElapsedMilliseconds);

            return response;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Scan request failed", request.Method);
            // The failure keeps the request's command id and method, so callers can match it to
            // their request.
            return CreateFailureResponse(request, "InternalError", ex.Message);
        }
        finally
        {
            // Runs on both the success and the exception paths.
            stopwatch.Stop();
        }
    }

    /// <summary>
    /// Map the active scanner status onto a TDv1 session response envelope.
    /// </summary>
    private async Task<RALDANOTwainDirectResponse> GetSessionResponse(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken = default)
    {
        var status = await GetStatusAsync(string.Empty, cancellationToken).ConfigureAwait(false);

        // Success is always true here whatever the status says. A null session id is reported as
        // an empty string, so SessionId is never null.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "OK",
                Session = new RALDANOTwainDirectSession
                {
                    SessionId = sessionId ?? "",
                    State = status.IsBusy ? "capturing" : "ready"
                }
            }
        };
    }
}
