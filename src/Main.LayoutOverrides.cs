/*
 * Stores named control rectangles in a config file's "rects" section as "x|y|width|height"
 * strings, loads them into _layoutOverrides and reapplies them by name. Saving first merges the
 * current position and size of every Control in the "layout_edit" group into the dictionary, then
 * writes the whole dictionary.
 */
using Godot;

public partial class Main : Control
{
	#region Layout Edit Mode
	private void LoadLayoutOverrides()
	{
		var config = new ConfigFile();
		// A missing or unreadable file leaves any existing overrides in place.
		if (config.Load(LayoutConfigPath) != Error.Ok)
		{
			return;
		}
		foreach (string key in config.GetSectionKeys("rects"))
		{
			string[] values = config.GetValue("rects", key).AsString().Split('|');
			// Entries without exactly four parts, or with any unparsable number, are skipped;
			// "10|20|300|40" becomes Rect2(10, 20, 300, 40).
			if (values.Length == 4 &&
				float.TryParse(values[0], out float x) &&
				float.TryParse(values[1], out float y) &&
				float.TryParse(values[2], out float width) &&
				float.TryParse(values[3], out float height))
			{
				_layoutOverrides[key] = new Rect2(x, y, width, height);
			}
		}
	}
	private void SaveLayoutOverrides()
	{
		var config = new ConfigFile();
		foreach (Node node in GetTree().GetNodesInGroup("layout_edit"))
		{
			if (node is not Control control)
			{
				continue;
			}
			_layoutOverrides[control.Name] = new Rect2(control.Position, control.Size);
		}
		// Loaded overrides for controls outside the group are written back too, so they survive a
		// save.
		foreach ((string key, Rect2 rect) in _layoutOverrides)
		{
			config.SetValue("rects", key, $"{rect.Position.X}|{rect.Position.Y}|{rect.Size.X}|{rect.Size.Y}");
		}
		config.Save(LayoutConfigPath);
		UpdateLayoutHud("LAYOUT SAVED // " + ProjectSettings.GlobalizePath(LayoutConfigPath));
	}
	private void ClearLayoutOverrides()
	{
		_layoutOverrides.Clear();
		var config = new ConfigFile();
		// Saving an empty ConfigFile overwrites the file, so the cleared state persists on the
		// next load.
		config.Save(LayoutConfigPath);
		LayoutInterface();
		UpdateLayoutHud("LAYOUT OVERRIDES CLEARED // DEFAULT POSITIONS RESTORED");
	}
	private void ApplyLayoutOverrides()
	{
		foreach ((string controlName, Rect2 rect) in _layoutOverrides)
		{
			// The search is recursive and also matches nodes without an owner; names that match no
			// Control are skipped.
			if (FindChild(controlName, true, false) is Control control)
			{
				control.Position = rect.Position;
				control.Size = rect.Size;
			}
		}
		UpdateLayoutHud(_layoutEditMode
			? "LAYOUT EDIT ON // DRAG OUTLINED CONTROLS // F3 SAVE // F4 CLEAR"
			: "LAYOUT EDIT OFF");
	}
	private void Place(string name, Rect2 rect)
	{
		if (_accessLayer == null)
		{
			return;
		}
		PlaceIn(_accessLayer, name, rect);
	}
	private static void PlaceIn(Node parent, string name, Rect2 rect)
	{
		// Only a direct child of parent with this name is looked up; if none exists, nothing
		// changes.
		var control = parent.GetNodeOrNull<Control>(name);
		if (control == null)
		{
			return;
		}
		control.Position = rect.Position;
		control.Size = rect.Size;
	}
	#endregion
}
