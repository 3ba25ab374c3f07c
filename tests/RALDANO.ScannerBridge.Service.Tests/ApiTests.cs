/*
 * The HTTP API through the real controllers, handler and pipe client, against a test peer on a
 * real named pipe that answers as the desktop program does.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Service.Tests;

public class ApiTests
{
    private static HttpClient Api(DesktopPeer peer) =>
        new WebApplicationFactory<Program>()
            .WithWebHostBuilder(host => host.UseSetting("AlmeLorSettings:PipeName", peer.PipeName))
            .CreateClient();

    private static async Task<(HttpStatusCode Status, string Body)> Call(HttpClient api, string method, string path, string? body = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body != null)
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        var response = await api.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("GET", "/api/scanners", null, HttpStatusCode.OK, "\"Feeder B\"")]
    [InlineData("GET", "/api/scanners/Feeder%20A/capabilities", null, HttpStatusCode.OK, "\"supportedResolutions\":[150,300]")]
    [InlineData("GET", "/api/scanners/Feeder%20A/status", null, HttpStatusCode.OK, "\"state\":\"Feeder A\"")]
    [InlineData("GET", "/api/status?key=abc", null, HttpStatusCode.OK, "\"state\":\"abc\"")]
    [InlineData("POST", "/api/scan/cancel", "{\"requestId\":\"r1\"}", HttpStatusCode.OK, "")]
    [InlineData("POST", "/api/scan/cancel", "{}", HttpStatusCode.BadRequest, "RequestId")]
    [InlineData("POST", "/twaindirect/command", "{\"method\":\"createSession\",\"kind\":{\"twainDirect\":{\"scannerName\":\"Feeder A\"}}}", HttpStatusCode.OK, "\"clientUri\":\"sessions/")]
    [InlineData("POST", "/twaindirect/command", "{\"method\":\"createSession\",\"commandId\":\"c1\"}", HttpStatusCode.BadRequest, "scannerName required")]
    [InlineData("POST", "/twaindirect/command", "{\"method\":\"sendTask\",\"kind\":{\"twainDirect\":{\"sendTask\":{\"task\":{\"actionStatus\":\"\"}}}}}", HttpStatusCode.OK, "\"success\":true")]
    [InlineData("POST", "/twaindirect/command", "{\"method\":\"sendTask\",\"kind\":{\"twainDirect\":{\"sendTask\":{\"task\":{\"actionStatus\":\"endAllJobs\"}}}}}", HttpStatusCode.OK, "\"device_state\":\"idle\"")]
    [InlineData("POST", "/twaindirect/command", "{\"method\":\"readImageBlock\"}", HttpStatusCode.NotImplemented, "Not Implemented")]
    [InlineData("POST", "/twaindirect/command", "{\"method\":\"nope\"}", HttpStatusCode.InternalServerError, "Unknown command")]
    [InlineData("POST", "/twaindirect/session", "{\"method\":\"getSession\"}", HttpStatusCode.OK, "\"state\":\"ready\"")]
    [InlineData("POST", "/twaindirect/session", "{\"method\":\"readBlock\"}", HttpStatusCode.NotImplemented, "Not Implemented")]
    [InlineData("POST", "/twaindirect/session", "{\"method\":\"stopCapturing\"}", HttpStatusCode.InternalServerError, "Unknown command")]
    [InlineData("POST", "/twaindirect/close", "{\"method\":\"close\"}", HttpStatusCode.OK, "\"state\":\"closed\"")]
    [InlineData("POST", "/twaindirect/scan-document", "{\"method\":\"scan\"}", HttpStatusCode.OK, "\"code\":\"ok\"")]
    [InlineData("POST", "/twaindirect/scanners", "{\"method\":\"scanners\"}", HttpStatusCode.OK, "\"name\":\"Feeder A\"")]
    [InlineData("POST", "/twaindirect/scanner-list", "{\"method\":\"list\"}", HttpStatusCode.OK, "\"scanners\":[{\"id\":\"Feeder A\"")]
    [InlineData("POST", "/twaindirect/capabilities", "{\"method\":\"caps\",\"params\":{\"sourceName\":\"Feeder A\"}}", HttpStatusCode.OK, "\"resolutions\":[150,300]")]
    [InlineData("POST", "/twaindirect/status", "{\"method\":\"status\"}", HttpStatusCode.OK, "\"isOnline\":true")]
    [InlineData("POST", "/twaindirect/active-device", "{\"method\":\"set\",\"params\":{\"sourceName\":\"Feeder A\"}}", HttpStatusCode.OK, "Active device set to: Feeder A")]
    public async Task RouteIsAnsweredThroughTheDesktop(string method, string path, string? body, HttpStatusCode status, string expected)
    {
        using var peer = DesktopPeer.LikeDesktop();
        using var api = Api(peer);

        var (actualStatus, actualBody) = await Call(api, method, path, body);

        Assert.Equal(status, actualStatus);
        Assert.Contains(expected, actualBody);
    }

    [Fact]
    public async Task ScanOpensScansAndClosesTheScanner()
    {
        using var peer = DesktopPeer.LikeDesktop();
        using var api = Api(peer);

        var (status, body) = await Call(api, "POST", "/api/scan", "{\"scannerName\":\"Feeder A\",\"parameters\":{\"resolution\":200}}");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, JsonDocument.Parse(body).RootElement.GetProperty("images").GetArrayLength());
        var commands = peer.Received.Where(c => c.CommandType != RALDANOCommandType.Status).ToList();
        Assert.Equal([RALDANOCommandType.OpenSource, RALDANOCommandType.Scan, RALDANOCommandType.CloseSource], commands.Select(c => c.CommandType));
        Assert.Equal(200, commands[1].Parameters!.Resolution);
    }

    [Fact]
    public async Task AutoScanSendsItsParameters()
    {
        using var peer = DesktopPeer.LikeDesktop();
        using var api = Api(peer);

        var (status, body) = await Call(api, "POST", "/api/scan/auto", "{\"parameters\":{\"resolution\":150}}");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("\"success\":true", body);
        Assert.Equal(150, peer.Received.Single(c => c.CommandType == RALDANOCommandType.Scan).Parameters!.Resolution);
    }

    [Fact]
    public async Task DesktopFailureBecomesTheFailureReply()
    {
        using var peer = new DesktopPeer(command =>
        {
            var reply = DesktopPeer.Reply(command);
            reply.Success = command.CommandType is not (RALDANOCommandType.OpenSource or RALDANOCommandType.Scan);
            reply.Message = reply.Success ? null : "OPEN_FAILED";
            return [DesktopPeer.Frame(reply)];
        });
        using var api = Api(peer);

        var scan = await Call(api, "POST", "/api/scan", "{\"scannerName\":\"Feeder X\",\"parameters\":{}}");
        var session = await Call(api, "POST", "/twaindirect/command", "{\"method\":\"createSession\",\"kind\":{\"twainDirect\":{\"scannerName\":\"Feeder X\"}}}");

        Assert.Equal(HttpStatusCode.InternalServerError, scan.Status);
        Assert.Contains("OPEN_FAILED", scan.Body);
        Assert.Equal(HttpStatusCode.InternalServerError, session.Status);
        Assert.Contains("OPEN_FAILED", session.Body);
    }

    [Theory]
    [InlineData("/api/scan/simple", "{\"scannerName\":\"Feeder A\",\"parameters\":{}}")]
    [InlineData("/twaindirect/scan/stream", "{\"sessionId\":\"s\",\"kind\":{\"twainDirect\":{\"sendTask\":{\"task\":{}}}}}")]
    [InlineData("/twaindirect/scan", "{\"commandId\":\"c\",\"method\":\"scan\"}")]
    public async Task StreamedScanWritesEveryImage(string path, string body)
    {
        using var peer = DesktopPeer.LikeDesktop();
        using var api = Api(peer);

        var (status, text) = await Call(api, "POST", path, body);

        Assert.Equal(HttpStatusCode.OK, status);
        var json = JsonDocument.Parse(text).RootElement;
        var images = json.ValueKind == JsonValueKind.Array ? json : json.GetProperty("images");
        Assert.Equal([1, 2], images.EnumerateArray().Select(i => i.GetProperty("pageNumber").GetInt32()));
    }

    [Fact]
    public async Task ScannerSessionOpensThenScansOnTheActiveDevice()
    {
        using var peer = DesktopPeer.LikeDesktop();
        using var api = Api(peer);

        var open = await Call(api, "POST", "/twaindirect/open", "{\"method\":\"open\",\"params\":{\"scanner\":\"Feeder A\"}}");
        var scan = await Call(api, "POST", "/twaindirect/start-scan", "{\"method\":\"start\",\"params\":{}}");

        Assert.Equal(HttpStatusCode.OK, open.Status);
        Assert.Contains("\"state\":\"active\"", open.Body);
        Assert.Equal(HttpStatusCode.OK, scan.Status);
        Assert.Equal(2, JsonDocument.Parse(scan.Body).RootElement.GetProperty("results").GetProperty("imageBlocks").GetArrayLength());
    }

    [Fact]
    public async Task ActiveDeviceIsScannedAndScanDocumentScans()
    {
        using var peer = DesktopPeer.LikeDesktop();
        using var api = Api(peer);

        var active = await Call(api, "POST", "/twaindirect/active-device", "{\"method\":\"set\",\"params\":{\"sourceName\":\"Feeder A\"}}");
        var scan = await Call(api, "POST", "/twaindirect/start-scan", "{\"method\":\"start\",\"params\":{}}");
        var document = await Call(api, "POST", "/twaindirect/scan-document", "{\"method\":\"scan\"}");

        Assert.Equal(HttpStatusCode.OK, active.Status);
        Assert.Equal(HttpStatusCode.OK, scan.Status);
        Assert.Equal(2, JsonDocument.Parse(scan.Body).RootElement.GetProperty("results").GetProperty("imageBlocks").GetArrayLength());
        Assert.Contains("\"code\":\"ok\"", document.Body);
        Assert.Equal(RALDANOCommandType.Scan, peer.Received.Last().CommandType);
    }

    [Fact]
    public async Task StreamedScanEndsWhenThePipeFails()
    {
        using var peer = new DesktopPeer(_ => throw new IOException("desktop gone"));
        using var api = Api(peer);

        var call = Call(api, "POST", "/twaindirect/scan/stream", "{\"sessionId\":\"s\",\"kind\":{\"twainDirect\":{\"sendTask\":{\"task\":{}}}}}");

        Assert.Same(call, await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.Equal(HttpStatusCode.InternalServerError, (await call).Status);
    }

    [Theory]
    [InlineData("/api/scan/stream", "{\"scannerName\":\"Feeder A\",\"parameters\":{}}")]
    [InlineData("/twaindirect/session", "{\"method\":\"setupSessionImageInfo\"}")]
    public async Task RoutesThatWriteHiddenStringsStopThere(string path, string body)
    {
        using var peer = DesktopPeer.LikeDesktop();
        using var api = Api(peer);

        var error = await Record.ExceptionAsync(async () =>
        {
            var (status, _) = await Call(api, "POST", path, body);
            Assert.Equal(HttpStatusCode.InternalServerError, status);
        });

        Assert.True(error is null or HttpRequestException or IOException, error?.ToString());
    }
}
