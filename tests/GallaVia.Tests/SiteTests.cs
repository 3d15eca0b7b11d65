using System.Net;
using System.Net.Sockets;
using System.Text;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;
using SiteStandIn;
using Xunit;

namespace GallaVia.Tests;

/// <summary>Sign-in, points, device report and upload against the site stand-in on this machine.</summary>
public class SiteTests
{
    /// <summary>
    /// Starts a listener on a port that was free a moment ago, and on another one if something
    /// took that port in between.
    /// </summary>
    private static T OnFreePort<T>(Func<string, T> start)
    {
        // Port 0 makes the system pick a free port, which is read and released at once. Another
        // process may take it before the listener binds; that throws HttpListenerException and
        // leads to a new port, and the fifth failure is let through.
        for (int attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            try { return start($"http://localhost:{port}"); }
            catch (HttpListenerException) when (attempt < 5) { }
        }
    }

    private static SiteStandInServer StartSite() => OnFreePort(url => new SiteStandInServer(url));

    /// <summary>What the browser does: opens the sign-in page and follows it to the app's link.</summary>
    private static async Task<string> OpenSignInPage(string url)
    {
        // Redirects are not followed, so the Location header's app-scheme link is read rather than
        // requested.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await browser.GetAsync(url);
        return page.Headers.Location!.OriginalString;
    }

    [Fact]
    public async Task BrowserSignInGivesASessionThatReadsPointsAndIsRefusedADeduction()
    {
        using var site = StartSite();
        var auth = new AuthService(SiteProfile.Weldavan, site.BaseUrl);
        // Signing out first removes any session left in stored state, since a second AuthService
        // below is expected to see the same stored session.
        auth.SignOut();
        var signedIn = false;
        string? failure = null;
        auth.DeepLinkTokenReceived += (_, _) => signedIn = true;
        auth.SignInFailed += (_, message) => failure = message;

        var link = await OpenSignInPage(auth.BeginSignIn(SiteProfile.Weldavan));
        // The non-link argument is expected to be skipped and the link found among the arguments.
        await auth.HandleActivationArgs(["--ignored", link]);
        Assert.True(signedIn);
        Assert.True(new AuthService(SiteProfile.Weldavan, site.BaseUrl).IsAuthenticated);

        Assert.Equal(0, (await auth.GetUserPointsAsync()).Points);
        var deduction = await auth.DeductPointsForTestAsync(isFullTest: true);
        Assert.False(deduction.Success);
        Assert.False(string.IsNullOrEmpty(deduction.Message));

        // The device as the app reports it, once per site.
        var device = DeviceProfile.FromSpecs(new SystemSpecs { Manufacturer = "Maker Inc.", Model = "Book 14", CpuName = "Test CPU", CpuCores = 8, CpuThreads = 16 });
        var reports = new DeviceReportStateService();
        // Reported-device state is also read back by a later check, so it is cleared first.
        reports.Clear();
        Assert.False(reports.IsAlreadyReported(auth.ActiveSite.Domain, device));
        Assert.True(await auth.ReportDeviceAsync(device));
        reports.MarkReported(auth.ActiveSite.Domain, device);
        Assert.True(reports.IsAlreadyReported(auth.ActiveSite.Domain, device));

        // The same link again: its state was used up, and the session that is held stays signed in.
        await auth.HandleActivationArgs([link]);
        Assert.Equal(Loc.T("Auth.SignInLinkRejected"), failure);
        Assert.Equal(AuthState.SignedIn, auth.State);

        // A fresh state with a code that the site never issued.
        var state = new Uri(auth.BeginSignIn(SiteProfile.Weldavan)).Query.Split("state=")[1];
        await auth.HandleActivationArgs([$"{AuthService.UriScheme}:?code=forged&state={state}"]);
        Assert.Equal(Loc.T("Auth.TokenRejected"), failure);

        auth.SignOut();
        Assert.False(new AuthService(SiteProfile.Weldavan, site.BaseUrl).IsAuthenticated);
        // Once signed out, the points call is expected to throw.
        await Assert.ThrowsAsync<InvalidOperationException>(auth.GetUserPointsAsync);

        // A site that does not answer: the sign-in is not completed.
        site.Dispose();
        state = new Uri(auth.BeginSignIn(SiteProfile.Weldavan)).Query.Split("state=")[1];
        await auth.HandleActivationArgs([$"{AuthService.UriScheme}:?code=any&state={state}"]);
        Assert.Equal(Loc.T("Auth.SignInNotCompleted"), failure);
    }

    [Fact]
    public async Task RunsAreUploadedOnceAndARetrySendsNothingNew()
    {
        using var site = StartSite();
        var auth = new AuthService(SiteProfile.Weldavan, site.BaseUrl);
        await auth.HandleActivationArgs([await OpenSignInPage(auth.BeginSignIn(SiteProfile.Weldavan))]);
        var report = new FinalBenchmarkReport
        {
            Specs = new SystemSpecs { CpuName = "Test CPU", CpuCores = 8, RamCapacityGB = 15.86 },
            CpuResult = new CpuBenchmarkResult { RunId = "cpu-1", Score = 5000, ResultsVerified = true },
            GpuResult = new GpuBenchmarkResult { RunId = "gpu-1", AverageFps = 90 },
        };

        // The empty set means no run counts as uploaded yet. RAM of 15.86 GB is sent rounded to
        // 15.9.
        var payload = BenchmarkUploadBuilder.Build(report, "A", "1.0", new HashSet<string>(), "laptop");
        Assert.NotNull(payload);
        Assert.Equal(15.9, payload.Device.RamGb);
        var outcome = await auth.SubmitBenchmarkRunsAsync(payload, BenchmarkUploadBuilder.BuildLegacy(report, "A"));
        Assert.Equal(["cpu-1", "gpu-1"], outcome.AcceptedRunIds);
        Assert.All(outcome.Results, r => Assert.True(r.Stored));

        // With both run ids marked accepted, the builder has nothing new and returns null.
        Assert.Null(BenchmarkUploadBuilder.Build(report, "A", "1.0", outcome.AcceptedRunIds.ToHashSet(), "laptop"));
        var again = await auth.SubmitBenchmarkRunsAsync(payload, null);
        Assert.All(again.Results, r => Assert.True(r.Duplicate));

        // An older site without benchmark/runs takes the legacy row: its runs count as uploaded,
        // and a refused legacy row marks none.
        var legacyStatus = 200;
        // This listener answers 404 for any path ending in /benchmark/runs and legacyStatus for
        // everything else, so the client falls back to the legacy row.
        using var older = OnFreePort(url =>
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            return listener;
        });
        // The loop reads legacyStatus through the closure, so changing it below affects the next
        // request.
        _ = Task.Run(async () =>
        {
            while (older.IsListening)
            {
                var context = await older.GetContextAsync();
                context.Response.StatusCode = context.Request.Url!.AbsolutePath.EndsWith("/benchmark/runs") ? 404 : legacyStatus;
                context.Response.Close();
            }
        });
        var onOlder = new AuthService(SiteProfile.Weldavan, older.Prefixes.Single());
        var legacy = await onOlder.SubmitBenchmarkRunsAsync(payload, BenchmarkUploadBuilder.BuildLegacy(report, "A"));
        Assert.True(legacy.UsedLegacyEndpoint);
        Assert.Equal(["cpu-1", "gpu-1"], legacy.AcceptedRunIds);
        // With the legacy row answered 500, no run counts as uploaded.
        legacyStatus = 500;
        Assert.Empty((await onOlder.SubmitBenchmarkRunsAsync(payload, BenchmarkUploadBuilder.BuildLegacy(report, "A"))).AcceptedRunIds);
    }

    /// <summary>
    /// Answers every request with the same status and JSON body, whatever was asked.
    /// </summary>
    private sealed class UpdateSite(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task AnUpdateIsOfferedOnlyForANewerWellFormedVersion()
    {
        async Task<AppUpdateInfo?> Check(string body, HttpStatusCode status = HttpStatusCode.OK) =>
            await new UpdateCheckService(new UpdateSite(status, body), new Version(1, 2, 0)).CheckAsync(SiteProfile.Weldavan);

        // The site stand-in offers its latest version; the app takes it only while it is newer.
        using (var site = OnFreePort(url => new SiteStandInServer(url, "1.3", "Faster", " ")))
        {
            var at = SiteProfile.Weldavan with { BaseUrl = site.BaseUrl };
            var offered = await new UpdateCheckService(null, new Version(1, 2, 0)).CheckAsync(at);
            Assert.Equal(new Version(1, 3, 0, 0), offered?.Version);
            Assert.Equal(["Faster"], offered!.NotesEn);
            Assert.Null(await new UpdateCheckService(null, new Version(1, 3)).CheckAsync(at));
        }

        // A negative file size is expected to become 0.
        var newer = await Check("""{"available":true,"version":"1.3","download_url":"https://dl.weldavan.example/app.exe","file_size":-5}""");
        Assert.True(newer!.IsDirectDownload);
        Assert.Equal(0, newer.FileSizeBytes);

        // A download link on a host that merely begins with the site's host is replaced by the
        // site's own address and is not treated as a direct download.
        var foreign = await Check("""{"available":true,"version":"2.0","download_url":"https://weldavan.example.evil.test/app.exe"}""");
        Assert.Equal("https://weldavan.example", foreign?.DownloadUrl);
        Assert.False(foreign!.IsDirectDownload);

        // The app's own version, a pre-release tag, available false, unparsable JSON and a server
        // error each give no offer.
        Assert.Null(await Check("""{"available":true,"version":"1.2.0.0"}"""));
        Assert.Null(await Check("""{"available":true,"version":"1.3-beta"}"""));
        Assert.Null(await Check("""{"available":false,"version":"9.0"}"""));
        Assert.Null(await Check("{ broken"));
        Assert.Null(await Check("", HttpStatusCode.InternalServerError));
    }
}
