using System.IO;
using Godot;
using Xunit;

public class HomeAndPagesTests
{
    [Fact]
    public void StartOpensTheWindowAndShowsTheSplashForTwelveSecondsThenHome()
    {
        var app = new TestApp();
        Assert.Equal(1120, DisplayServer.WindowGetSize().X);
        Assert.Equal(640, DisplayServer.WindowGetSize().Y);
        // 11.75 seconds and then 0.25 more bracket the twelve-second splash: still shown just
        // before, gone at twelve.
        app.Frames(11.75);
        Assert.True(app.Visible("StartupSplashLayer"));
        app.Frames(0.25);
        Assert.False(app.Visible("StartupSplashLayer"));
        Assert.True(app.Visible("AccessLayer"));
        Assert.True(app.Visible("EnterScanner_HitTarget"));
    }

    [Fact]
    public void AboutPageLandsLettersMovesToTheNextBlockWrapsAfterTheLastAndCloses()
    {
        var app = new TestApp();
        app.Run("click AboutButton_HitTarget");
        app.Frames(0.25);
        Assert.True(app.Visible("AboutLayer"));
        Assert.DoesNotContain("CONTINUE DECRYPTION", app.Drawn("AboutTextRain"));

        // The first Enter finishes landing the letters and brings up the continue prompt that was
        // absent above; a second Enter, or a click on the rain, moves to the next block.
        app.Run("key Enter");
        app.Frames(0.25);
        Assert.Contains("AboutTextRain: Decrypting | ENTER // CONTINUE DECRYPTION", app.Session.Screen());

        app.Run("key Enter", "click AboutTextRain");
        app.Frames(0.25);
        Assert.Contains("is KSS-classified market PvP intelligence", app.Session.Screen());
        Assert.Contains("technology designed to give capsuleers", app.Session.Screen());

        // Six pairs of Enter take the page through blocks 2 to 7, leaving it on the last block
        // with the restart prompt.
        for (var block = 2; block < 8; block++)
        {
            app.Run("key Enter", "key Enter");
        }

        app.Frames(0.25);
        Assert.Contains("END OF FILE // ENTER TO RESTART", app.Drawn("AboutTextRain"));
        // Enter twice on the last block wraps to the first, which shows Decrypting again.
        app.Run("key Enter", "key Enter");
        app.Frames(0.25);
        Assert.Contains("AboutTextRain: Decrypting", app.Session.Screen());

        app.Run("click AboutHomeCommand_HitTarget");
        // Checked with no frames stepped, so closing takes effect at once.
        Assert.False(app.Visible("AboutLayer"));
    }

    [Fact]
    public void HelpPageShowsItsOwnBlocksAndCloses()
    {
        var app = new TestApp();
        app.Run("click HelpButton_HitTarget", "key Enter", "key Enter", "key Enter");
        app.Frames(0.25);
        Assert.Contains("HelpTextRain: Overview", app.Session.Screen());
        app.Run("click HelpHomeCommand_HitTarget");
        Assert.False(app.Visible("HelpLayer"));
    }

    [Fact]
    public void WebsiteButtonOpensTheWebsite()
    {
        var app = new TestApp();
        app.Run("click WebsiteButton_HitTarget");
        // OpenedUrls is static and shared by all tests, so only its last entry belongs to this
        // click.
        Assert.Equal("https://northwindlabs.example", OS.OpenedUrls[^1]);
    }

    [Fact]
    public void EnterScannerAndReturnHome()
    {
        var app = new TestApp();
        app.Run("click EnterScanner_HitTarget");
        Assert.True(app.Visible("ScannerLayer"));
        Assert.False(app.Visible("AccessLayer"));
        app.Run("click ReturnHomeCommand_HitTarget");
        Assert.False(app.Visible("ScannerLayer"));
        Assert.True(app.Visible("AccessLayer"));
    }

    [Theory]
    [InlineData("click ScannerExitCommand_HitTarget")]
    [InlineData("click MarketSearchCommand_HitTarget", "click MarketSearchExitCommand_HitTarget")]
    public void ExitShowsTheShutdownSplashForTenSecondsThenQuits(params string[] commands)
    {
        var app = new TestApp();
        app.Run("click EnterScanner_HitTarget");
        app.Run(commands);
        // 9.75 and then 0.5 seconds bracket the ten-second shutdown splash; Ended is the tree's
        // quit request.
        app.Frames(9.75);
        Assert.True(app.Visible("ShutdownSplashLayer"));
        Assert.False(app.Session.Ended);
        app.Frames(0.5);
        Assert.True(app.Session.Ended);
    }

    [Fact]
    public void LayoutEditDragsSavesAppliesOnTheNextStartAndClears()
    {
        var app = new TestApp();
        app.Run("click EnterScanner_HitTarget", "key F2");
        Assert.StartsWith("LAYOUT EDIT ON", app.Node<Label>("LayoutEditHud").Text);
        var filters = app.Node<Control>("FiltersCommand");
        var start = filters.Position;
        // Mouse commands carry window positions, so the grab point is global, while Position is
        // parent-local; a 30,-40 move therefore shows as the same change in Position.
        var grab = filters.GlobalPosition + new Vector2(20, 20);
        app.Run($"mouse down {grab.X} {grab.Y}", $"mouse move {grab.X + 30} {grab.Y - 40}", $"mouse up {grab.X + 30} {grab.Y - 40}");
        Assert.Equal(start + new Vector2(30, -40), filters.Position);
        app.Run("key F3");
        Assert.Contains("FiltersCommand=", File.ReadAllText(Path.Combine(app.UserDir, "layout_overrides.cfg")));

        // A second app on the same user folder must read the saved override at start; F2 then F4
        // clears it both on screen and in the file.
        var next = new TestApp(userDir: app.UserDir);
        Assert.Equal(start + new Vector2(30, -40), next.Node<Control>("FiltersCommand").Position);
        next.Run("key F2", "key F4");
        Assert.Equal(start, next.Node<Control>("FiltersCommand").Position);
        Assert.DoesNotContain("FiltersCommand", File.ReadAllText(Path.Combine(app.UserDir, "layout_overrides.cfg")));
    }

    [Fact]
    public void GTogglesThePlacementGridOnceTheWindowHasFocus()
    {
        var app = new TestApp();
        Assert.False(app.Visible("PlacementGrid"));
        // Clicking Main gives it focus, as the host session does for any control that is not a
        // button, so G reaches it.
        app.Run("click Main", "key G");
        Assert.True(app.Visible("PlacementGrid"));
        app.Run("key G");
        Assert.False(app.Visible("PlacementGrid"));
    }

    [Fact]
    public void APressInTheTopBandAsksForAWindowDrag()
    {
        var app = new TestApp();
        var before = DisplayServer.DragRequests;
        // Local y 200 lies outside the drag band and y 40 inside, so only the second press adds
        // one drag request.
        app.Run("click Main 500 200");
        Assert.Equal(before, DisplayServer.DragRequests);
        app.Run("click Main 500 40");
        Assert.Equal(before + 1, DisplayServer.DragRequests);
    }
}
