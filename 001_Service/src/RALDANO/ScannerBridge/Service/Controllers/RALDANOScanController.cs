/*
 * The scan API: scanner queries, scans (as a JSON reply or streamed into the body), auto scan and
 * cancel, each answered through the scan request handler.
 */
using Microsoft.AspNetCore.Mvc;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Controllers;

[ApiController]
[Route("api")]
public class RALDANOScanController : ControllerBase
{
    private readonly IASWCNScanRequestHandler handler;

    public RALDANOScanController(IASWCNScanRequestHandler handler)
    {
        this.handler = handler;
    }

    [HttpGet("scanners")]
    public Task<List<RALDANOScannerInfo>> GetScanners(CancellationToken ct) => handler.GetScannersAsync(ct);

    [HttpGet("scanners/{name}/capabilities")]
    public Task<RALDANOScannerCapabilities> GetCapabilities(string name, CancellationToken ct) => handler.GetCapabilitiesAsync(name, ct);

    [HttpGet("scanners/{name}/status")]
    public Task<RALDANOScannerStatus> GetScannerStatus(string name, CancellationToken ct) => handler.GetScannerStatusAsync(name, ct);

    [HttpGet("status")]
    public Task<RALDANOScannerStatus> GetStatus([FromQuery] string? key, CancellationToken ct) => handler.GetStatusAsync(key ?? string.Empty, ct);

    /// <summary>Opens the scanner, scans and closes it; a failed scan answers 500 with the reply.</summary>
    [HttpPost("scan")]
    public async Task<IActionResult> Scan(RALDANOSimpleScanRequest request, CancellationToken ct)
    {
        var response = await handler.HandleScanAsync(request.ScannerName, request.Parameters, ct);
        return response.Success ? Ok(response) : StatusCode(StatusCodes.Status500InternalServerError, response);
    }

    [HttpPost("scan/stream")]
    public Task ScanStream(RALDANOSimpleScanRequest request, CancellationToken ct)
    {
        Response.ContentType = "application/json";
        return handler.HandleStreamingScanAsync(request.ScannerName, request.Parameters, Response.Body, _ => { }, ct);
    }

    [HttpPost("scan/simple")]
    public Task ScanSimple(RALDANOSimpleScanRequest request, CancellationToken ct)
    {
        Response.ContentType = "application/json";
        return handler.StreamSimpleScanToHttpAsync(request.ScannerName, request.Parameters, Response.Body, _ => { }, ct);
    }

    /// <summary>Scans on the scanner the desktop program has open.</summary>
    [HttpPost("scan/auto")]
    public async Task<IActionResult> AutoScan(RALDANOAutoScanRequest request, CancellationToken ct)
    {
        var response = await handler.ScanAsync(string.Empty, request.Parameters, ct);
        return response.Success ? Ok(response) : StatusCode(StatusCodes.Status500InternalServerError, response);
    }

    /// <summary>A body without requestId is refused with 400 before this runs.</summary>
    [HttpPost("scan/cancel")]
    public async Task<IActionResult> Cancel(RALDANOCancelRequest request, CancellationToken ct)
    {
        await handler.CancelScanAsync(request.RequestId, ct);
        return Ok();
    }
}
