/*
 * The TWAIN Direct API: session methods, commands, scans into the body and the scanner-session
 * calls, each answered through the scan request handler. A result carrying a status code answers
 * with that code.
 */
using Microsoft.AspNetCore.Mvc;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Controllers;

[ApiController]
[Route("twaindirect")]
public class RALDANOTwainDirectController : ControllerBase
{
    private readonly IASWCNScanRequestHandler handler;

    public RALDANOTwainDirectController(IASWCNScanRequestHandler handler)
    {
        this.handler = handler;
    }

    [HttpPost("session")]
    public async Task<IActionResult> Session(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.HandleRequestAsync(request, ct));

    [HttpPost("command")]
    public async Task<IActionResult> Command(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.HandleTwainDirectRequestAsync(request, ct));

    [HttpPost("scan")]
    public Task Scan(RALDANOTwainDirectRequest request, CancellationToken ct)
    {
        Response.ContentType = "application/json";
        return handler.HandleTwainDirectScanAsync(request, Response.Body, ct);
    }

    [HttpPost("scan/stream")]
    public Task ScanStream(RALDANOTwainDirectRequest request, CancellationToken ct)
    {
        Response.ContentType = "application/json";
        return handler.StreamScanToHttpAsync(request, Response.Body, ct);
    }

    [HttpPost("open")]
    public async Task<IActionResult> Open(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.OpenScannerSessionAsync(request, ct));

    [HttpPost("close")]
    public async Task<IActionResult> Close(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.CloseScannerSessionAsync(request, ct));

    [HttpPost("scan-document")]
    public async Task<IActionResult> ScanDocument(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.ScanDocumentAsync(request, ct));

    [HttpPost("scanners")]
    public async Task<IActionResult> Scanners(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.GetScannersAsync(request, ct));

    [HttpPost("scanner-list")]
    public async Task<IActionResult> ScannerList(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.GetTwainDirectScannersAsync(request, ct));

    [HttpPost("capabilities")]
    public async Task<IActionResult> Capabilities(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.GetCapabilitiesAsync(request, ct));

    [HttpPost("status")]
    public async Task<IActionResult> Status(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.GetStatusAsync(request, ct));

    [HttpPost("active-device")]
    public async Task<IActionResult> ActiveDevice(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.OnSetActiveDeviceAsync(request, ct));

    [HttpPost("start-scan")]
    public async Task<IActionResult> StartScan(RALDANOTwainDirectRequest request, CancellationToken ct) =>
        Reply(await handler.OnScanAsync(request, ct));

    private IActionResult Reply(RALDANOTwainDirectResponse response) =>
        response.results is Services.StatusCodeResult status ? StatusCode(status.statusCode, response) : Ok(response);
}
