// The start's engine part, on the Godot stand-in: makes Main the root scene's control at the
// window size DisplayServer was given, steps frames and turns the start's input commands into
// clicks, typing, keys and mouse events. `screen` prints each visible node's text and the strings
// it drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;

public sealed class HostSession
{
    public HostSession()
    {
        Tree = new SceneTree();
        Main = new Main { Name = "Main" };
        Tree.Root.AddChild(Main);
        var size = DisplayServer.WindowGetSize();
        Main.Size = new Vector2(size.X, size.Y);
    }

    public SceneTree Tree { get; }
    public Main Main { get; }
    public bool Ended => Tree.QuitRequested;

    public void Step(double delta) => Tree.Step(delta);

    /// <summary>Runs one input command and returns what it prints.</summary>
    public string Run(string command)
    {
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return "";
        }

        switch (words[0])
        {
            case "click" when words.Length is 2 or 4:
                return Click(words[1], words.Length == 4 ? new Vector2(Number(words[2]), Number(words[3])) : null);
            case "type" when words.Length >= 2:
                return Find(words[1]) is LineEdit edit ? Type(edit, string.Join(' ', words.Skip(2))) : Missing(words[1]);
            case "key" when words.Length == 2 && Enum.TryParse<Key>(words[1], true, out var key):
                Tree.PushInput(new InputEventKey { Keycode = key, Pressed = true });
                Tree.PushInput(new InputEventKey { Keycode = key, Pressed = false });
                return "";
            case "select" when words.Length == 3:
                if (Find(words[1]) is not OptionButton options)
                {
                    return Missing(words[1]);
                }

                options.ChooseItem(int.Parse(words[2], CultureInfo.InvariantCulture));
                return "";
            case "mouse" when words.Length == 4:
                var position = new Vector2(Number(words[2]), Number(words[3]));
                Tree.PushInput(words[1] == "move"
                    ? new InputEventMouseMotion { Position = position }
                    : new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = words[1] == "down", Position = position });
                return "";
            case "screen":
                return Screen();
            default:
                return $"[host] unknown command: {command}";
        }
    }

    /// <summary>
    /// A button is pressed (a check button toggles); any other control takes focus if it can and
    /// gets a left press and release at the local point, its centre by default.
    /// </summary>
    private string Click(string name, Vector2? at)
    {
        switch (Find(name))
        {
            case BaseButton button:
                button.Click();
                return "";
            case Control control:
                control.GrabFocus();
                var position = at ?? control.Size / 2f;
                Tree.PushGuiInput(control, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = position });
                Tree.PushGuiInput(control, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = position });
                return "";
            default:
                return Missing(name);
        }
    }

    private static string Type(LineEdit edit, string text)
    {
        edit.GrabFocus();
        edit.TypeText(text);
        return "";
    }

    /// <summary>A visible node by its name, else a visible button by its text.</summary>
    public CanvasItem Find(string name)
    {
        var visible = VisibleItems(Tree.Root).ToList();
        return visible.FirstOrDefault(item => item.Name == name)
            ?? visible.OfType<Button>().FirstOrDefault(button => button.Text == name);
    }

    public string Screen()
    {
        var screen = new StringBuilder();
        foreach (var item in VisibleItems(Tree.Root))
        {
            var line = Describe(item);
            if (line.Length > 0)
            {
                screen.AppendLine($"{item.Name}: {line}");
            }
        }

        return screen.ToString();
    }

    /// <summary>A node's own text and the lines it drew, as the screen shows them.</summary>
    public static string Describe(CanvasItem item)
    {
        var parts = new List<string>();
        var text = item switch
        {
            Label label => label.Text,
            Button button => button.Text,
            LineEdit edit => edit.Text.Length > 0 ? edit.Text : edit.PlaceholderText,
            _ => ""
        };
        if (!string.IsNullOrWhiteSpace(text))
        {
            parts.Add(text.Replace("\n", " / "));
        }

        parts.AddRange(DrawnLines(item.DrawnStrings));
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// The strings a reader would see (not faint, not black shadow), joined into lines by their
    /// baseline, left to right, with a space where the gap is wider than half a character.
    /// </summary>
    private static IEnumerable<string> DrawnLines(IReadOnlyList<DrawnString> drawn)
    {
        var font = ThemeDB.FallbackFont;
        return drawn
            .Where(text => text.Color.A >= 0.45f && text.Color.R + text.Color.G + text.Color.B > 0.1f && !string.IsNullOrWhiteSpace(text.Text))
            .GroupBy(text => MathF.Round(text.Position.Y))
            .OrderBy(row => row.Key)
            .Select(row =>
            {
                var line = new StringBuilder();
                var end = float.MinValue;
                foreach (var text in row.OrderBy(text => text.Position.X))
                {
                    var charWidth = font.GetStringSize("M", fontSize: text.FontSize).X;
                    var gap = text.Position.X - end;
                    line.Append(line.Length == 0 ? "" : gap > 2f * charWidth ? "  " : gap > charWidth * 0.5f ? " " : "").Append(text.Text);
                    end = text.Position.X + font.GetStringSize(text.Text, fontSize: text.FontSize).X;
                }

                return line.ToString();
            });
    }

    private static IEnumerable<CanvasItem> VisibleItems(Node node)
    {
        if (node is CanvasItem { Visible: false })
        {
            yield break;
        }

        if (node is CanvasItem item)
        {
            yield return item;
        }

        foreach (var child in node.GetChildren())
        {
            foreach (var visible in VisibleItems(child))
            {
                yield return visible;
            }
        }
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Missing(string name) => $"[host] no visible node or button named {name}";
}
