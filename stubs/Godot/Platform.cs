// Stand-in for the Godot 4 engine (GodotSharp 4.4.1 API): the operating system and the window.
// Window calls only hold their values; opened URLs, started processes and window drags are
// recorded and printed. user:// is the folder named by GODOT_USER_DATA_DIR.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
    public static class OS
    {
        /// <summary>Stand-in only: every URL given to ShellOpen.</summary>
        public static List<string> OpenedUrls { get; } = new();

        public static Error ShellOpen(string uri)
        {
            OpenedUrls.Add(uri);
            Console.WriteLine($"[shell-open] {uri}");
            return Error.Ok;
        }

        /// <summary>Prints the command line and starts nothing.</summary>
        public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
        {
            Console.WriteLine($"[create-process] {path} {string.Join(" ", arguments)}");
            return 0;
        }

        public static string GetUserDataDir() =>
            Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "MarketTool");

        public static string GetExecutablePath() => Environment.ProcessPath ?? "";
    }

    public static class ProjectSettings
    {
        /// <summary>user:// is the user data folder and res:// the current folder.</summary>
        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("user://", StringComparison.Ordinal))
            {
                return Path.Combine(OS.GetUserDataDir(), path["user://".Length..]);
            }

            return path.StartsWith("res://", StringComparison.Ordinal) ? Path.Combine(Directory.GetCurrentDirectory(), path["res://".Length..]) : path;
        }
    }

    public static class DisplayServer
    {
        public enum WindowMode : long
        {
            Windowed,
            Minimized,
            Maximized,
            Fullscreen
        }

        public enum WindowFlags : long
        {
            ResizeDisabled,
            Borderless
        }

        private static readonly HashSet<WindowFlags> Flags = new();
        private static Vector2I _size = new(1152, 648);

        public static WindowMode Mode { get; private set; }
        public static Vector2I MinSize { get; private set; }
        public static Vector2I Position { get; private set; }
        public static Image Icon { get; private set; }

        /// <summary>Stand-in only: how often a window drag was asked for.</summary>
        public static int DragRequests { get; private set; }

        public static void WindowSetMode(WindowMode mode, int windowId = 0) => Mode = mode;
        public static void SetIcon(Image image) => Icon = image;
        public static void WindowSetSize(Vector2I size, int windowId = 0) => _size = size;
        public static Vector2I WindowGetSize(int windowId = 0) => _size;
        public static void WindowSetMinSize(Vector2I minSize, int windowId = 0) => MinSize = minSize;
        public static void WindowSetPosition(Vector2I position, int windowId = 0) => Position = position;

        public static void WindowSetFlag(WindowFlags flag, bool enabled, int windowId = 0)
        {
            if (enabled)
            {
                Flags.Add(flag);
            }
            else
            {
                Flags.Remove(flag);
            }
        }

        /// <summary>A 1920x1080 screen with no taskbar.</summary>
        public static Rect2I ScreenGetUsableRect(int screen = -1) => new(0, 0, 1920, 1080);

        public static void WindowStartDrag(int windowId = 0)
        {
            DragRequests++;
            Console.WriteLine("[window] drag requested");
        }
    }
}
