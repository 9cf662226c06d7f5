using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Godot;
using Xunit;

// The engine stand-in and the settings are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Main as the start runs it, under the stand-in tree, with a user folder of its own and the ESI
/// and update-site stand-in behind the settings.
/// </summary>
sealed class TestApp
{
    public static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");
    private static EsiStandIn _sharedServer;

    public TestApp(EsiStandIn server = null, string userDir = null, string esiBaseUrl = null)
    {
        server ??= _sharedServer ??= EsiStandIn.Start(0, DataDir);
        UserDir = userDir ?? Path.Combine(Directory.CreateTempSubdirectory("market-tool-").FullName, "user");
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", UserDir);
        Environment.SetEnvironmentVariable("ESI_BASE_URL", esiBaseUrl ?? server.BaseUrl + "latest/");
        Environment.SetEnvironmentVariable("UPDATE_MANIFEST_URL", server.BaseUrl + "version.json");
        Session = new HostSession();
    }

    public HostSession Session { get; }
    public string UserDir { get; }

    public T Node<T>(string name) where T : Node => (T)Session.Main.FindChild(name, true, false);

    /// <summary>Runs input commands; each must find its node.</summary>
    public void Run(params string[] commands)
    {
        foreach (var command in commands)
        {
            Assert.Equal("", Session.Run(command));
        }
    }

    /// <summary>Steps frames covering the given game time.</summary>
    public void Frames(double seconds, double delta = 0.25)
    {
        for (var elapsed = 0.0; elapsed < seconds - 1e-9; elapsed += delta)
        {
            Session.Step(delta);
        }
    }

    /// <summary>Steps short frames in real time until background work has shown its result.</summary>
    public void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out on this screen:\n" + Session.Screen());
            Session.Step(0.02);
            Thread.Sleep(5);
        }
    }

    /// <summary>A node's text and what it drew, as the screen shows them.</summary>
    public string Drawn(string name) => HostSession.Describe(Node<CanvasItem>(name));

    public bool Visible(string name) => Node<CanvasItem>(name).IsVisibleInTree();
}
