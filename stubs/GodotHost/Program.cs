// The start: runs the market tool on the Godot stand-in in real time, 30 frames a second, and
// takes one input command a line from standard input (see README), at most one a frame. It ends
// when Main quits or the input ends.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

const double FrameSeconds = 1.0 / 30.0;
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) is not null)
    {
        commands.Add(line);
    }

    commands.CompleteAdding();
}) { IsBackground = true }.Start();

var session = new HostSession();
var clock = Stopwatch.StartNew();
var waitUntil = 0.0;
while (!session.Ended)
{
    if (clock.Elapsed.TotalSeconds >= waitUntil && commands.TryTake(out var command))
    {
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 2 && words[0] == "wait")
        {
            waitUntil = clock.Elapsed.TotalSeconds + double.Parse(words[1], CultureInfo.InvariantCulture);
        }
        else
        {
            Console.Write(session.Run(command) is { Length: > 0 } output ? output.TrimEnd() + "\n" : "");
        }
    }
    else if (commands.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil)
    {
        break;
    }

    var frameStart = clock.Elapsed.TotalSeconds;
    session.Step(FrameSeconds);
    Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart))));
}
