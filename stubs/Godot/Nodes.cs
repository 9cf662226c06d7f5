// Stand-in for the Godot 4 engine (GodotSharp 4.4.1 API): the node tree, the main loop's frame
// step, drawing as recorded strings, input delivery and focus. No renderer and no layout engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot.Collections;

namespace Godot
{
    public partial class GodotObject
    {
        /// <summary>Calls queued from any thread, run on the main thread at the start of the next frame.</summary>
        internal static readonly ConcurrentQueue<Action> DeferredCalls = new();

        public virtual void _Notification(int what)
        {
        }

        /// <summary>
        /// Runs the named method at the next frame; an engine name such as "quit" finds Quit.
        /// </summary>
        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            string name = method;
            var pascal = string.Concat(name.Split('_').Select(part => part.Length == 0 ? "" : char.ToUpperInvariant(part[0]) + part[1..]));
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var target = GetType().GetMethod(name, flags) ?? GetType().GetMethod(pascal, flags)
                ?? throw new MissingMethodException(GetType().Name, name);
            var parameters = target.GetParameters();
            // Missing arguments take the parameter default. The call then waits in a static queue
            // shared by all trees until the next Step, whereas Godot runs deferred calls at the
            // end of the current frame.
            var values = parameters.Select((parameter, index) => index < args.Length ? Convert.ChangeType(args[index].Obj, parameter.ParameterType) : parameter.DefaultValue).ToArray();
            DeferredCalls.Enqueue(() => target.Invoke(this, values));
            return default;
        }
    }

    public partial class RefCounted : GodotObject
    {
    }

    public partial class Node : GodotObject
    {
        public enum InternalMode : long
        {
            Disabled,
            Front,
            Back
        }

        private static int _autoNameCounter;
        private readonly List<Node> _children = new();
        private readonly HashSet<string> _groups = new();
        private Node _parent;
        private SceneTree _tree;
        private bool _readied;
        internal bool ProcessEnabled;

        public StringName Name { get; set; } = "";

        public virtual void _Ready()
        {
        }

        public virtual void _Process(double delta)
        {
        }

        public virtual void _Input(InputEvent @event)
        {
        }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            // A duplicate sibling name is kept, and a node that already has a parent is added
            // anyway, so it stays in both child lists. Godot makes sibling names unique and
            // refuses such a node.
            if (string.IsNullOrEmpty(node.Name))
            {
                node.Name = $"@{node.GetType().Name}@{++_autoNameCounter}";
            }

            node._parent = this;
            _children.Add(node);
            if (_tree is not null)
            {
                node.EnterTree(_tree);
            }
        }

        public void RemoveChild(Node node)
        {
            if (_children.Remove(node))
            {
                node._parent = null;
                node.ExitTree();
            }
        }

        /// <summary>The node leaves its parent at the end of the frame.</summary>
        public void QueueFree()
        {
            // At the end of Step the node is only detached, never freed, and a node without a
            // parent simply leaves the queue. Godot deletes the node and its children.
            SceneTree.FreeQueue.Add(this);
        }

        public Node GetParent() => _parent;
        public SceneTree GetTree() => _tree;
        public bool IsInsideTree() => _tree is not null;
        public int GetChildCount(bool includeInternal = false) => _children.Count;
        public Array<Node> GetChildren(bool includeInternal = false) => new(_children);

        public Viewport GetViewport()
        {
            for (var node = _parent; node is not null; node = node._parent)
            {
                if (node is Viewport viewport)
                {
                    return viewport;
                }
            }

            return this as Viewport;
        }

        public T GetNodeOrNull<T>(NodePath path) where T : class
        {
            var node = this;
            // Only child names and '..' are followed from this node. A leading '/' does not start
            // at the root and '%' unique names are not found, both of which Godot supports.
            foreach (var name in path.ToString().Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                node = name == ".." ? node?._parent : node?._children.FirstOrDefault(child => child.Name == name);
            }

            return node as T;
        }

        /// <summary>Direct children are matched first, then each child's own subtree.</summary>
        public Node FindChild(string pattern, bool recursive = true, bool owned = true)
        {
            // The name must equal the pattern exactly and owned is ignored, whereas Godot matches
            // '*' and '?' wildcards and, with owned true, checks only nodes that have an owner.
            var match = _children.FirstOrDefault(child => child.Name == pattern);
            if (match is not null || !recursive)
            {
                return match;
            }

            return _children.Select(child => child.FindChild(pattern, true, owned)).FirstOrDefault(found => found is not null);
        }

        public void AddToGroup(StringName group, bool persistent = false)
        {
            _groups.Add(group);
        }

        public bool IsInGroup(StringName group) => _groups.Contains(group);

        public void SetProcess(bool enable)
        {
            // Processing is off until SetProcess turns it on, while Godot turns it on before
            // _Ready for any node that overrides _Process.
            ProcessEnabled = enable;
        }

        public Tween CreateTween() => new();

        /// <summary>This node and all below it, parents before children.</summary>
        internal IEnumerable<Node> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in _children.ToList())
            {
                foreach (var node in child.SelfAndDescendants())
                {
                    yield return node;
                }
            }
        }

        internal void MoveChildToEnd(Node child)
        {
            if (_children.Remove(child))
            {
                _children.Add(child);
            }
        }

        internal void EnterTree(SceneTree tree)
        {
            _tree = tree;
            foreach (var child in _children.ToList())
            {
                child.EnterTree(tree);
            }

            if (!_readied)
            {
                _readied = true;
                _Ready();
            }
        }

        private void ExitTree()
        {
            _tree = null;
            foreach (var child in _children)
            {
                child.ExitTree();
            }
        }
    }

    public partial class MainLoop : GodotObject
    {
    }

    /// <summary>
    /// The main loop: Step runs one frame (deferred calls, _Process, queued frees, then _Draw of
    /// each visible item that asked for a redraw) and PushInput delivers one input event.
    /// </summary>
    public partial class SceneTree : MainLoop
    {
        internal static readonly List<Node> FreeQueue = new();
        private bool _inputHandled;

        public SceneTree()
        {
            Root = new Window { Name = "root" };
            Root.EnterTree(this);
        }

        public static class MethodName
        {
            public static readonly StringName Quit = "quit";
        }

        public Window Root { get; }

        /// <summary>Stand-in only: set once Quit was called.</summary>
        public bool QuitRequested { get; private set; }

        public void Quit(int exitCode = 0)
        {
            QuitRequested = true;
            Console.WriteLine($"[quit] exit code {exitCode}");
        }

        public Array<Node> GetNodesInGroup(StringName group) => new(Root.SelfAndDescendants().Where(node => node.IsInGroup(group)));

        /// <summary>Stand-in only: runs one frame of the given length in seconds.</summary>
        public void Step(double delta)
        {
            while (GodotObject.DeferredCalls.TryDequeue(out var call))
            {
                call();
            }

            foreach (var node in Root.SelfAndDescendants().ToList())
            {
                if (node.ProcessEnabled && node.GetTree() == this)
                {
                    node._Process(delta);
                }
            }

            foreach (var node in FreeQueue.ToList())
            {
                node.GetParent()?.RemoveChild(node);
            }

            FreeQueue.Clear();
            DrawVisible(Root);
        }

        /// <summary>
        /// Stand-in only: _Input from the last node up to the root until one handles the event,
        /// then, for a key, the focused control's GUI input.
        /// </summary>
        public void PushInput(InputEvent @event)
        {
            _inputHandled = false;
            foreach (var node in Root.SelfAndDescendants().Reverse().ToList())
            {
                if (_inputHandled)
                {
                    return;
                }

                node._Input(@event);
            }

            var focus = Root.GuiGetFocusOwner();
            if (!_inputHandled && @event is InputEventKey && focus is not null && focus.IsVisibleInTree())
            {
                focus.DeliverGuiInput(@event);
            }
        }

        /// <summary>Stand-in only: a mouse button event straight to one control's GUI input.</summary>
        public void PushGuiInput(Control control, InputEvent @event)
        {
            _inputHandled = false;
            control.DeliverGuiInput(@event);
        }

        internal void SetInputAsHandled()
        {
            _inputHandled = true;
        }

        internal bool IsInputHandled() => _inputHandled;

        private static void DrawVisible(Node node)
        {
            if (node is CanvasItem item)
            {
                if (!item.Visible)
                {
                    return;
                }

                item.DrawIfQueued();
            }

            foreach (var child in node.GetChildren())
            {
                DrawVisible(child);
            }
        }
    }

    public partial class Viewport : Node
    {
        private Control _focusOwner;

        public void SetInputAsHandled()
        {
            GetTree()?.SetInputAsHandled();
        }

        /// <summary>
        /// One focus owner on the root serves the whole tree, SubViewports included, while Godot
        /// keeps a separate focus in each viewport.
        /// </summary>
        public Control GuiGetFocusOwner() => GetTree()?.Root == this ? _focusOwner : GetTree()?.Root.GuiGetFocusOwner();

        internal void SetFocusOwner(Control control)
        {
            _focusOwner = control;
        }
    }

    public partial class Window : Viewport
    {
    }

    public partial class SubViewport : Viewport
    {
        public enum UpdateMode : long
        {
            Disabled,
            Once,
            WhenVisible,
            WhenParentVisible,
            Always
        }

        public bool TransparentBg { get; set; }
        public UpdateMode RenderTargetUpdateMode { get; set; }
    }

    /// <summary>Stand-in only: one string drawn by DrawString, with where, how large and in which colour.</summary>
    public readonly record struct DrawnString(Vector2 Position, string Text, int FontSize, Color Color);

    public partial class CanvasItem : Node
    {
        private readonly List<DrawnString> _drawnStrings = new();
        private bool _redrawQueued = true;

        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = Colors.White;
        public int ZIndex { get; set; }

        /// <summary>Stand-in only: the strings drawn in the last _Draw.</summary>
        public IReadOnlyList<DrawnString> DrawnStrings => _drawnStrings;

        public virtual void _Draw()
        {
        }

        public void QueueRedraw()
        {
            _redrawQueued = true;
        }

        public bool IsVisibleInTree()
        {
            for (Node node = this; node is CanvasItem item; node = node.GetParent())
            {
                if (!item.Visible)
                {
                    return false;
                }
            }

            return IsInsideTree();
        }

        public void MoveToFront()
        {
            GetParent()?.MoveChildToEnd(this);
        }

        public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false)
        {
        }

        public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false)
        {
        }

        public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false)
        {
        }

        public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null)
        {
            _drawnStrings.Add(new DrawnString(pos, text, fontSize, modulate ?? Colors.White));
        }

        internal void DrawIfQueued()
        {
            if (!_redrawQueued)
            {
                return;
            }

            _redrawQueued = false;
            _drawnStrings.Clear();
            _Draw();
        }
    }

    public partial class Control : CanvasItem
    {
        public const long NotificationResized = 40;

        public delegate void GuiInputEventHandler(InputEvent @event);

        public enum MouseFilterEnum : long
        {
            Stop,
            Pass,
            Ignore
        }

        public enum FocusModeEnum : long
        {
            None,
            Click,
            All
        }

        public enum CursorShape : long
        {
            Arrow = 0,
            Ibeam = 1,
            PointingHand = 2
        }

        public enum LayoutPreset : long
        {
            TopLeft = 0,
            FullRect = 15
        }

        private Vector2 _size;

        public event GuiInputEventHandler GuiInput;

        public Vector2 Position { get; set; }
        public Vector2 CustomMinimumSize { get; set; }
        public MouseFilterEnum MouseFilter { get; set; }
        public CursorShape MouseDefaultCursorShape { get; set; }
        public FocusModeEnum FocusMode { get; set; }
        public bool ClipContents { get; set; }

        public Vector2 Size
        {
            get => _size;
            set
            {
                // The size is stored unclamped and no resized signal is emitted. Godot clamps the
                // size to the control's minimum size and emits resized.
                if (_size == value)
                {
                    return;
                }

                _size = value;
                if (IsInsideTree())
                {
                    _Notification((int)NotificationResized);
                }
            }
        }

        /// <summary>
        /// Only the positions of Control ancestors are summed, with no scale, rotation or other
        /// canvas parents, where Godot uses the full global transform.
        /// </summary>
        public Vector2 GlobalPosition => Position + ((GetParent() as Control)?.GlobalPosition ?? Vector2.Zero);

        public Rect2 GetGlobalRect() => new(GlobalPosition, Size);

        public virtual void _GuiInput(InputEvent @event)
        {
        }

        public void AcceptEvent()
        {
            GetTree()?.SetInputAsHandled();
        }

        /// <summary>Only a visible control that takes focus can hold it.</summary>
        public void GrabFocus()
        {
            if (FocusMode != FocusModeEnum.None && IsVisibleInTree())
            {
                GetTree().Root.SetFocusOwner(this);
            }
        }

        /// <summary>
        /// The preset is ignored, so position and size stay as set, unlike Godot, where a preset
        /// such as FullRect fits the control to its parent.
        /// </summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
        }

        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox)
        {
        }

        public void AddThemeColorOverride(StringName name, Color color)
        {
        }

        public void AddThemeConstantOverride(StringName name, int constant)
        {
        }

        public void AddThemeFontSizeOverride(StringName name, int fontSize)
        {
        }

        /// <summary>The gui_input signal, then _GuiInput, then the control's own handling, until one accepts.</summary>
        internal void DeliverGuiInput(InputEvent @event)
        {
            var tree = GetTree();
            GuiInput?.Invoke(@event);
            if (tree?.IsInputHandled() != true)
            {
                _GuiInput(@event);
            }

            if (tree?.IsInputHandled() != true)
            {
                BuiltInGuiInput(@event);
            }
        }

        internal virtual void BuiltInGuiInput(InputEvent @event)
        {
        }
    }

    public partial class Label : Control
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextServer.AutowrapMode AutowrapMode { get; set; }
    }

    public partial class Panel : Control
    {
    }

    public partial class ColorRect : Control
    {
        public Color Color { get; set; }
    }

    public partial class TextureRect : Control
    {
        public enum ExpandModeEnum : long
        {
            KeepSize,
            IgnoreSize
        }

        public enum StretchModeEnum : long
        {
            Scale = 0,
            KeepAspectCentered = 5
        }

        public Texture2D Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        public StretchModeEnum StretchMode { get; set; }
    }

    public partial class Container : Control
    {
    }

    public partial class ScrollContainer : Container
    {
        public enum ScrollMode : long
        {
            Disabled,
            Auto
        }

        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
        public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
    }

    public partial class BoxContainer : Container
    {
    }

    public partial class VBoxContainer : BoxContainer
    {
    }

    public partial class SubViewportContainer : Container
    {
        public bool Stretch { get; set; }
    }

    public partial class Range : Control
    {
        public double Value { get; set; }
        public double MaxValue { get; set; } = 100;
    }

    public partial class ProgressBar : Range
    {
        public bool ShowPercentage { get; set; } = true;
    }

    public partial class BaseButton : Control
    {
        public delegate void ToggledEventHandler(bool toggledOn);

        private bool _buttonPressed;

        public BaseButton()
        {
            FocusMode = FocusModeEnum.All;
        }

        public event Action Pressed;
        public event ToggledEventHandler Toggled;

        public bool ToggleMode { get; set; }

        public bool ButtonPressed
        {
            get => _buttonPressed;
            set
            {
                // When ToggleMode is off, the state still changes and Toggled is raised, whereas
                // Godot ignores the change for a button that is not in toggle mode.
                if (_buttonPressed == value)
                {
                    return;
                }

                _buttonPressed = value;
                Toggled?.Invoke(value);
            }
        }

        /// <summary>No pointer hovers here.</summary>
        public bool IsHovered() => false;

        /// <summary>Stand-in only: what a click does, a toggle flips first, then pressed.</summary>
        public void Click()
        {
            if (ToggleMode)
            {
                ButtonPressed = !ButtonPressed;
            }

            Pressed?.Invoke();
        }
    }

    public partial class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public bool Flat { get; set; }
        public bool ClipText { get; set; }
    }

    public partial class CheckButton : Button
    {
        public CheckButton()
        {
            ToggleMode = true;
        }
    }

    public partial class OptionButton : Button
    {
        public delegate void ItemSelectedEventHandler(long index);

        private readonly List<(string Label, int Id, Variant Metadata)> _items = new();

        public event ItemSelectedEventHandler ItemSelected;

        public int Selected { get; private set; } = -1;

        /// <summary>The first item added is selected.</summary>
        public void AddItem(string label, int id = -1)
        {
            // An id of -1 stays -1, where Godot uses the item's index as its id.
            _items.Add((label, id, default));
            if (_items.Count == 1)
            {
                Select(0);
            }
        }

        public void SetItemMetadata(int idx, Variant metadata)
        {
            _items[idx] = (_items[idx].Label, _items[idx].Id, metadata);
        }

        public Variant GetItemMetadata(int idx) => _items[idx].Metadata;
        public string GetItemText(int idx) => _items[idx].Label;

        public void Select(int idx)
        {
            Selected = idx;
            Text = _items[idx].Label;
        }

        /// <summary>Stand-in only: what picking an item from the list does.</summary>
        public void ChooseItem(int idx)
        {
            Select(idx);
            ItemSelected?.Invoke(idx);
        }
    }

    public partial class LineEdit : Control
    {
        public delegate void TextChangedEventHandler(string newText);

        public delegate void TextSubmittedEventHandler(string newText);

        public LineEdit()
        {
            FocusMode = FocusModeEnum.All;
        }

        public event TextChangedEventHandler TextChanged;
        public event TextSubmittedEventHandler TextSubmitted;

        public string Text { get; set; } = "";
        public string PlaceholderText { get; set; } = "";
        public HorizontalAlignment Alignment { get; set; }
        public bool SelectAllOnFocus { get; set; }
        public bool ClearButtonEnabled { get; set; }

        /// <summary>Stand-in only: what typing the whole text does.</summary>
        public void TypeText(string text)
        {
            Text = text;
            TextChanged?.Invoke(text);
        }

        internal override void BuiltInGuiInput(InputEvent @event)
        {
            // Keys other than a pressed Enter leave Text unchanged, while Godot's LineEdit edits
            // the text and raises TextChanged.
            if (@event is InputEventKey { Pressed: true } key && (key.Keycode == Key.Enter || key.Keycode == Key.KpEnter))
            {
                TextSubmitted?.Invoke(Text);
                AcceptEvent();
            }
        }
    }

    public partial class Node3D : Node
    {
        public Vector3 Position { get; set; }
        public Vector3 Scale { get; set; } = Vector3.One;

        public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
        }
    }

    public partial class Camera3D : Node3D
    {
        public bool Current { get; set; }
        public float Fov { get; set; } = 75f;
    }

    public partial class Light3D : Node3D
    {
        public Color LightColor { get; set; } = Colors.White;
        public float LightEnergy { get; set; } = 1f;
    }

    public partial class OmniLight3D : Light3D
    {
        public float OmniRange { get; set; } = 5f;
    }

    public partial class GeometryInstance3D : Node3D
    {
        public Material MaterialOverride { get; set; }
    }

    public partial class MeshInstance3D : GeometryInstance3D
    {
        public Mesh Mesh { get; set; }
    }

    public partial class InputEvent : Resource
    {
    }

    public partial class InputEventKey : InputEvent
    {
        public Key Keycode { get; set; }
        public bool Pressed { get; set; }
        public bool Echo { get; set; }
    }

    public partial class InputEventMouse : InputEvent
    {
        public Vector2 Position { get; set; }
    }

    public partial class InputEventMouseButton : InputEventMouse
    {
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
    }

    public partial class InputEventMouseMotion : InputEventMouse
    {
    }
}
