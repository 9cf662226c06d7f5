/*
 * Tests the update flow that runs at startup, each test serving its own manifest through
 * EsiStandIn. It checks that the consent prompt is asked once and saved to update_consent.cfg, and
 * that manual mode shows a newer version and opens a download. It also covers which versions are
 * offered and the automatic path that downloads, checks, stages and runs an updater script before
 * quitting. UpdateSite writes the manifest and a package folder into a new temp directory for the
 * server, and ManualModeApp answers the prompt with deny. The installed version compared against
 * is 0.1.2.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using Xunit;

public class UpdateTests
{
    /// <summary>A stand-in update site whose manifest file the test writes.</summary>
    private static EsiStandIn UpdateSite(string manifest)
    {
        // Each call gets its own temp folder, so manifests from different tests never mix.
        var data = Directory.CreateTempSubdirectory("market-update-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "update", "package"));
        // The package holds one text file, whose content the auto-update test reads back after
        // extraction.
        File.WriteAllText(Path.Combine(data, "update", "package", "MarketTool.txt"), "new build");
        File.WriteAllText(Path.Combine(data, "update", "manifest.json"), manifest);
        return EsiStandIn.Start(0, data);
    }

    private static TestApp ManualModeApp(EsiStandIn site)
    {
        var app = new TestApp(site);
        // Denying automatic updates puts the app in manual mode, where a newer version waits for
        // the user to download it.
        app.Run("click DenyAutoUpdateCommand_HitTarget");
        return app;
    }

    [Fact]
    public void ConsentIsAskedOnceAndSaved()
    {
        using var site = UpdateSite("""{ "version": "0.1.2" }""");
        var app = new TestApp(site);
        Assert.True(app.Visible("UpdateConsentLayer"));
        app.Run("click DenyAutoUpdateCommand_HitTarget");
        Assert.False(app.Visible("UpdateConsentLayer"));
        Assert.Contains("auto_update=false", File.ReadAllText(Path.Combine(app.UserDir, "update_consent.cfg")));
        // A second app on the same user folder reads the saved choice and does not ask again.
        Assert.False(new TestApp(site, app.UserDir).Visible("UpdateConsentLayer"));
    }

    [Fact]
    public void ManualModeShowsTheNewerVersionDownloadOpensThePackageAndLaterCloses()
    {
        using var site = UpdateSite("""{ "version": "0.3.0", "notes": ["Faster search."], "package": "package" }""");
        var app = ManualModeApp(site);
        app.Until(() => app.Visible("UpdateLayer"));
        Assert.Equal("MANUAL UPDATE AVAILABLE", app.Node<Label>("UpdateTitle").Text);
        Assert.Equal("Installed: 0.1.2\nAvailable: 0.3.0\nManual update mode is enabled. Press DOWNLOAD to get the latest package.\nFaster search.", app.Node<Label>("UpdateMessage").Text);
        app.Run("click DownloadUpdateCommand_HitTarget");
        // Download opens the versioned zip address under packages/ instead of fetching it.
        Assert.Equal($"{site.BaseUrl}packages/MarketTool-0.3.0.zip", OS.OpenedUrls[^1]);
        Assert.False(app.Visible("UpdateLayer"));

        // A later start on the same user folder offers the update again, and dismissing only hides
        // the layer.
        var later = new TestApp(site, app.UserDir);
        later.Until(() => later.Visible("UpdateLayer"));
        later.Run("click DismissUpdateCommand_HitTarget");
        Assert.False(later.Visible("UpdateLayer"));
    }

    [Fact]
    public void DownloadOpensTheWebsiteWhenTheManifestHasNoPackage()
    {
        using var site = UpdateSite("""{ "version": "0.3.0" }""");
        var app = ManualModeApp(site);
        app.Until(() => app.Visible("UpdateLayer"));
        app.Run("click DownloadUpdateCommand_HitTarget");
        // Without a package key, the download button opens a fixed website address.
        Assert.Equal("https://northwindlabs.example", OS.OpenedUrls[^1]);
    }

    /// <summary>
    /// A leading v is accepted and a pre-release of a higher patch still counts. A pre-release of
    /// the installed version, a two-part version and a plain word are not offered.
    /// </summary>
    [Theory]
    [InlineData("v0.2.0", true)]
    [InlineData("0.1.3-beta", true)]
    [InlineData("0.1.2-beta", false)]
    [InlineData("0.1", false)]
    [InlineData("latest", false)]
    public void OnlyANewerVersionIsOffered(string version, bool offered)
    {
        using var site = UpdateSite($$"""{ "version": "{{version}}" }""");
        var app = ManualModeApp(site);
        if (offered)
        {
            app.Until(() => app.Visible("UpdateLayer"));
            return;
        }

        // There is nothing to poll for when no update is offered, so the test sleeps long enough
        // for the background check to finish, then steps a frame before checking that the layer
        // stays hidden.
        Thread.Sleep(1500);
        app.Frames(0.25);
        Assert.False(app.Visible("UpdateLayer"));
    }

    /// <summary>
    /// Both rows end in an automatic update: one allows it with required false, and one denies it
    /// while the manifest marks the version required, so auto_update is saved as false but the
    /// update still runs.
    /// </summary>
    [Theory]
    [InlineData("click AllowAutoUpdateCommand_HitTarget", "false")]
    [InlineData("click DenyAutoUpdateCommand_HitTarget", "true")]
    public void AutoUpdateDownloadsChecksStagesRunsTheUpdaterAndQuits(string consent, string required)
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory("market-powershell-").FullName, "calls.log");
        // The powershell program found first on PATH writes its call to this log, which the test
        // reads at the end.
        Environment.SetEnvironmentVariable("POWERSHELL_STAND_IN_LOG", log);
        // Prepending the folder makes its powershell the one the updater launches.
        Environment.SetEnvironmentVariable("PATH", StandInBin() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var site = UpdateSite($$"""{ "version": "0.3.0", "required": {{required}}, "package": "package" }""");
        var app = new TestApp(site);
        app.Run(consent);
        // Session.Ended turns true once the app quits after starting the updater.
        app.Until(() => app.Session.Ended);
        Assert.Contains($"auto_update={required == "false"}".ToLowerInvariant(), File.ReadAllText(Path.Combine(app.UserDir, "update_consent.cfg")));

        // Updates are staged in an updates folder beside the user folder, not inside it.
        var staged = Path.Combine(Path.GetDirectoryName(app.UserDir)!, "updates");
        Assert.Equal("new build", File.ReadAllText(Path.Combine(staged, "extract", "MarketTool.txt")));
        Assert.Contains("Copy-Item", File.ReadAllText(Path.Combine(staged, "apply_update.ps1")));
        // Exactly one call is logged, with these arguments, and the script already existed when it
        // ran.
        Assert.Equal($"[powershell stand-in] arguments: -NoProfile -ExecutionPolicy Bypass -File {Path.Combine(staged, "apply_update.ps1")} | script exists", File.ReadAllLines(log).Single());
    }

    /// <summary>
    /// The rows give a wrong checksum and an empty one, and both must stop the update.
    /// </summary>
    [Theory]
    [InlineData("00")]
    [InlineData("")]
    public void AWrongOrMissingChecksumStopsTheAutoUpdate(string sha256)
    {
        using var site = UpdateSite($$"""{ "version": "0.3.0", "package": "package", "sha256": "{{sha256}}" }""");
        var app = new TestApp(site);
        app.Run("click AllowAutoUpdateCommand_HitTarget", "click EnterScanner_HitTarget");
        app.Until(() => app.Drawn("MarketStatusBar").StartsWith("SYS.STATUS: AUTO UPDATE FAILED // InvalidOperationException"));
        // A failed check leaves the app running and never writes the updater script.
        Assert.False(app.Session.Ended);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(app.UserDir)!, "updates", "apply_update.ps1")));
    }

    private static string StandInBin()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up parent folders from the test binaries until one holds stubs/bin.
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "bin")))
        {
            folder = folder.Parent!;
        }

        return Path.Combine(folder.FullName, "stubs", "bin");
    }
}
