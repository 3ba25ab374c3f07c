/*
 * Answers TWAIN Direct style requests in two steps. OnSetActiveDeviceAsync checks a named device
 * by sending a ListScanners command through namedPipeClient and, when found, records it in
 * lastScannerName. OnScanAsync scans on the device named in lastScannerName and packs the returned
 * images into a response. Both copy the request's CommandId and Method into their reply so the
 * caller can match it to its request, and both send early refusals through CreateFailureResponse
 * with a code and a message. OnScanAsync refuses to run while lastScannerName is null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Service.Interfaces;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>
/// Handles TWAIN Direct commands received from the Desktop Service.
/// Translates DTOs into scan commands and vice versa.
/// </summary>
public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    /// <summary>
    /// Called when a setActiveDevice command is received.
    /// Sends a device lookup for the named scanner.
    /// </summary>
    public async Task<RALDANOTwainDirectResponse> OnSetActiveDeviceAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken ct = default)
    {
        // When Params is null the null-conditional yields null, which the next check treats the
        // same as an empty name.
        var sourceName = request.Params?.SourceName;

        if (string.IsNullOrEmpty(sourceName))
        {
            // Returns "badValue" before anything is sent, so no lookup is made without a name.
            return CreateFailureResponse(
                request,
                "badValue",
                "No device name specified");
        }

        var getDevicesCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.ListScanners,
            SourceName = sourceName
        };

        // The cancellation token is passed on, so cancelling the request also cancels the lookup.
        var response = await namedPipeClient.SendCommandAsync(getDevicesCommand, ct);
        if (response.Success)
            lastScannerName = sourceName;

        // The reply's success and its "success" or "internalError" code both come from the lookup
        // result. On failure the lookup's message is passed on, or a fixed text when that message
        // is null.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = response.Success,
                Code = response.Success ? "success" : "internalError"
            },
            Data = new Dictionary<string, object>
            {
                ["message"] = response.Success 
                ? $"Active device set to: {sourceName}"
                : response.Message ?? "Failed to set active device"
            }
        };
    }

    /// <summary>
    /// Called when a scan command is received.
    /// Orchestrates the scan operation with the TWAIN Direct-specified parameters.
    /// </summary>
    public async Task<RALDANOTwainDirectResponse> OnScanAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken ct = default)
    {
        // Checked before parameters are built, so no scan starts without a device name.
        if (string.IsNullOrEmpty(lastScannerName))
        {
            return CreateFailureResponse(
                request,
                "badValue",
                "No device active. Call setActiveDevice first.");
        }

        // Translate TWAIN Direct scan parameters to RALDANO parameters
        var scanParams = BuildScanParameters(request.Params?.Task);

        // Perform the actual scan
        var response = await HandleScanAsync(lastScannerName, scanParams, ct);

        // A failed scan maps to "internalError". On success each image becomes one block whose
        // SheetNumber and ImageNumber both equal its zero-based index, so three images give blocks
        // 0, 1 and 2 with SheetCount and ImageCount of 3. Resolution is taken from scanParams, and
        // a null sessionId is sent as an empty string.
        if (!response.Success)
        {
            return CreateFailureResponse(
                request,
                "internalError",
                response.Message ?? "Scan failed");
        }

        // Build TWAIN Direct response with scan results
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success",
                Session = new RALDANOTwainDirectSession
                {
                    SessionId = sessionId ?? "",
                    State = "scanComplete"
                },
                ImageBlocks = response.Images.Select((img, index) => 
                    new RALDANOTwainDirectImageBlock
                    {
                        SheetNumber = index,
                        ImageNumber = index,
                        Size = img.Length,
                        Data = img
                    }).ToList(),
                Metadata = new RALDANOTwainDirectMetadata
                {
                    SheetCount = response.Images.Count,
                    ImageCount = response.Images.Count,
                    Resolution = scanParams.Resolution
                }
            }
        };
    }
}
