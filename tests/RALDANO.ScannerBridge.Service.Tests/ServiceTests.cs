/*
 * The service's own classes: the pipe client against a test peer, the certificate manager, the
 * COM-port update, the request queue and the health check.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Service.Middleware;
using RALDANO.ScannerBridge.Service.Services;

namespace RALDANO.ScannerBridge.Service.Tests;

/// <summary>
/// Each test builds its own pipe peer, certificate subject, temporary directory or queue, so the
/// tests share no state with each other.
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// Builds a client aimed at the given pipe name with a 3000 ms connection timeout and a logger
    /// that discards all output.
    /// </summary>
    private static RALDANONamedPipeClient Client(string pipeName) =>
        new(NullLogger<RALDANONamedPipeClient>.Instance, Options.Create(new AlmeLorSettings { PipeName = pipeName, ConnectionTimeoutMs = 3000 }));

    [Fact]
    public async Task PipeClientReadsItsReplyRaisingProgressAndSkippingOtherRequests()
    {
        // The peer answers one command with four frames in this order: progress for this request,
        // progress for another request, a failed response for another request, then the real
        // reply.
        using var peer = new DesktopPeer(command =>
        [
            DesktopPeer.Frame(new RALDANOScanProgressEventArgs { RequestId = command.RequestId, Status = RALDANOScanStatus.Scanning, Progress = 50 }),
            DesktopPeer.Frame(new RALDANOScanProgressEventArgs { RequestId = "other", Status = RALDANOScanStatus.Scanning }),
            DesktopPeer.Frame(new RALDANOScanResponse { RequestId = "other", Success = false }),
            DesktopPeer.Frame(DesktopPeer.Reply(command))
        ]);
        using var client = Client(peer.PipeName);
        var progress = new List<RALDANOScanProgressEventArgs>();
        // Progress events are collected so the test can require exactly one of them, the event for
        // this request carrying progress 50.
        client.ScanProgressReceived += (_, e) => progress.Add(e);

        var command = new RALDANOScanCommand { CommandType = RALDANOCommandType.GetScanners };
        // The call must pass over the foreign failed response and return only the reply whose
        // request id matches; returning the first response read would fail the Success assert.
        var response = await client.SendCommandAsync(command);

        Assert.True(response.Success);
        Assert.Equal(command.RequestId, response.RequestId);
        Assert.Equal(["Feeder A", "Feeder B"], response.AvailableSources!.Select(s => s.Name));
        Assert.Equal(50, Assert.Single(progress).Progress);
        // The connection stays open after a full exchange rather than closing once the reply is
        // read.
        Assert.True(client.IsConnected);
    }

    [Fact]
    public async Task PipeClientRefusesANonPositiveLengthPrefix()
    {
        // The peer sends only a four-byte length prefix of -5 with no body, and the client has to
        // reject that length with an InvalidOperationException whose message mentions an invalid
        // chunk size.
        using var peer = new DesktopPeer(_ => [BitConverter.GetBytes(-5)]);
        using var client = Client(peer.PipeName);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendCommandAsync(new RALDANOScanCommand()));
        Assert.Contains("Invalid chunk size", error.Message);
    }

    [Fact]
    public async Task CertificateManagerChoosesAValidCertificateBySubjectAndRefusesOneNearItsEnd()
    {
        // A random subject per run keeps this test's certificates apart from others in the user
        // store, and the finally block cleans up by the same subject.
        var subject = "CN=raldano-test-" + Guid.NewGuid().ToString("N");
        // This certificate has been valid since yesterday but ends in 12 hours, and the manager
        // refuses it, so its cut-off for a certificate near its end lies beyond 12 hours.
        var expiring = AddCertificate(subject, DateTimeOffset.Now.AddHours(12));
        try
        {
            var manager = CertificateManager(subject);
            await Assert.ThrowsAsync<InvalidOperationException>(manager.EnsureCertificateExistsAsync);

            // A certificate ending in 30 days is accepted. Both certificates now share the
            // subject, so the thumbprint comparison proves the manager picked the valid one over
            // the expiring one.
            var valid = AddCertificate(subject, DateTimeOffset.Now.AddDays(30));
            var chosen = await manager.EnsureCertificateExistsAsync();
            Assert.Equal(valid.Thumbprint, chosen.Thumbprint);
            Assert.True(manager.IsCertificateValid());

            // The configured store is the one searched by thumbprint.
            var byThumbprint = new RALDANOCertificateManager(NullLogger<RALDANOCertificateManager>.Instance,
                Options.Create(new AlmeLorSettings { CertificateStore = "CurrentUser", CertificateSubject = "CN=raldano-none", CertificateThumbprint = valid.Thumbprint }));
            // The configured subject matches nothing, so finding the certificate shows the
            // thumbprint lookup works on its own.
            Assert.Equal(valid.Thumbprint, (await byThumbprint.EnsureCertificateExistsAsync()).Thumbprint);

            // Removal through the manager must delete the certificate from the store itself, which
            // is checked by reopening the store below.
            await manager.RemoveCertificateAsync();
            Assert.Null(manager.GetCertificateThumbprint());
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            Assert.Empty(store.Certificates.Find(X509FindType.FindByThumbprint, valid.Thumbprint, false));
        }
        finally
        {
            // Cleanup runs even after a failed assert and removes every certificate with the test
            // subject, including the expiring one, which the manager never removes.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var certificate in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false))
                store.Remove(certificate);
        }
    }

    private static RALDANOCertificateManager CertificateManager(string subject) =>
        new(NullLogger<RALDANOCertificateManager>.Instance, Options.Create(new AlmeLorSettings { CertificateStore = "CurrentUser", CertificateSubject = subject }));

    private static X509Certificate2 AddCertificate(string subject, DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity window starts a day back, so the certificate is already valid when the
        // manager checks it.
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), notAfter);
        // A round trip through PFX with PersistKeySet keeps the private key with the certificate
        // after the RSA key object is disposed.
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        return certificate;
    }

    [Fact]
    public async Task ComPortUpdateStoresTheDetectedPort()
    {
        // An empty temporary directory serves as the configuration service's content root.
        var root = Directory.CreateTempSubdirectory().FullName;
        var configuration = new RALDANOConfigurationService(new Environment(root));
        var detection = new RALDANOComPortDetectionService(NullLogger<RALDANOComPortDetectionService>.Instance, configuration);
        // Which serial ports exist depends on the machine, so the test detects them first and
        // derives its expectations from that list.
        var ports = await detection.DetectAvailableComPortsAsync();

        // Where the machine has no serial port, nothing is found and the configuration stays.
        Assert.Equal(ports.Count > 0, await detection.FindAndUpdateComPortAsync(null));
        // When ports exist, the first one detected must be stored. When none exist, FirstOrDefault
        // gives null, and the configured port must match that.
        Assert.Equal(ports.FirstOrDefault(), configuration.GetCurrentConfiguration().ComPort);
    }

    /// <summary>
    /// This is a minimal host environment in which only ContentRootPath carries a test-specific
    /// value.
    /// </summary>
    private sealed class Environment(string root) : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = "Test";
        public string ApplicationName { get; set; } = "Test";
        public string ContentRootPath { get; set; } = root;
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    }

    [Fact]
    public async Task RequestQueueKeepsOrderAndWaitsWhenFull()
    {
        // With a capacity of two, the third enqueue has to wait.
        var queue = new RALDANORequestQueue(NullLogger<RALDANORequestQueue>.Instance, Options.Create(new AlmeLorSettings { MaxQueueSize = 2 }));
        var first = new RALDANOScanCommand();
        var second = new RALDANOScanCommand();
        await queue.EnqueueAsync(first);
        await queue.EnqueueAsync(second);
        Assert.False(queue.HasCapacity);

        // This enqueue is not awaited, so the test can watch it stay blocked.
        var third = queue.EnqueueAsync(new RALDANOScanCommand());
        // 100 ms gives a non-blocking enqueue time to finish, so a task that is still incomplete
        // afterwards shows it is waiting for space.
        await Task.Delay(100);
        Assert.False(third.IsCompleted);

        Assert.Same(first, await queue.DequeueAsync());
        // Dequeuing one command frees a slot for the pending enqueue, and the five-second
        // WaitAsync turns a hang into a test failure.
        await third.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Same(second, await queue.DequeueAsync());
        // After two dequeues, only the third command remains.
        Assert.Equal(1, queue.GetQueueDepth());
        queue.Clear();
        Assert.Equal(0, queue.GetQueueDepth());
    }

    [Fact]
    public async Task HealthCheckAnswersHealthyDegradedAndUnhealthy()
    {
        using var peer = DesktopPeer.LikeDesktop();
        var client = Client(peer.PipeName);
        var check = new RALDANODesktopAppHealthCheck(client, NullLogger<RALDANODesktopAppHealthCheck>.Instance);
        var context = new HealthCheckContext();

        // Before any process named like the desktop program is started, the check reports Degraded
        // even though the peer is listening.
        Assert.Equal(HealthStatus.Degraded, (await check.CheckHealthAsync(context)).Status);

        using var desktop = StartDesktopProcess();
        try
        {
            await Task.Delay(1100); // past the client's one-second process cache, so the pipe binds to this process
            Assert.True(await client.PingAsync());
            Assert.Equal(HealthStatus.Healthy, (await check.CheckHealthAsync(context)).Status);

            // Disposing the client while the peer and the process are still running turns the same
            // check to Unhealthy.
            client.Dispose();
            Assert.Equal(HealthStatus.Unhealthy, (await check.CheckHealthAsync(context)).Status);
        }
        finally
        {
            // The process is killed in finally so that the 60-second sleep never outlives a failed
            // test.
            desktop.Kill();
        }
    }

    /// <summary>A process named like the desktop program: sleep, run through a link of that name.</summary>
    private static Process StartDesktopProcess()
    {
        // The link carries the desktop program's name so a lookup by process name finds it. The
        // symbolic link to /bin/sleep ties this test to a Unix-like system.
        var link = Path.Combine(Directory.CreateTempSubdirectory().FullName, "RALDANO.ScannerBridge.Desktop");
        File.CreateSymbolicLink(link, "/bin/sleep");
        return Process.Start(link, "60");
    }
}
