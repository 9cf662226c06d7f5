// Stand-in for the Godot 4 engine (GodotSharp 4.4.1 API): resources, which hold their values and
// render nothing, a font that measures text at 0.6 of its size per character, and ConfigFile,
// which reads and writes real files in Godot's text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot
{
    public partial class Resource : RefCounted
    {
    }

    public partial class Texture : Resource
    {
    }

    public partial class Texture2D : Texture
    {
        protected Image HeldImage;

        public Image GetImage() => HeldImage;
    }

    public partial class ImageTexture : Texture2D
    {
        public static ImageTexture CreateFromImage(Image image) => new() { HeldImage = image };
    }

    public partial class Image : Resource
    {
        public enum Format : long
        {
            Rgba8 = 5
        }

        private int _width;
        private int _height;

        public int GetWidth() => _width;
        public int GetHeight() => _height;

        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) => new() { _width = width, _height = height };

        /// <summary>A PNG file gives an image of its size; anything else gives null.</summary>
        public static Image LoadFromFile(string path)
        {
            var bytes = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
            // Only PNG is recognised, by its signature letters, with width and height read from
            // the big-endian header fields at bytes 16 and 20; Godot also loads JPEG, WebP and
            // other formats and decodes the pixels, which this stub never holds.
            if (bytes.Length < 24 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G')
            {
                return null;
            }

            int ReadInt(int offset) => (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
            return new Image { _width = ReadInt(16), _height = ReadInt(20) };
        }

        /// <summary>
        /// Fill and SetPixel do nothing in this stub, while in Godot they change the image's pixel
        /// data.
        /// </summary>
        public void Fill(Color color)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }
    }

    public partial class Font : Resource
    {
        public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16) =>
            new(text.Length * fontSize * 0.6f, fontSize);
    }

    public static class ThemeDB
    {
        public static Font FallbackFont { get; } = new();
    }

    public static class TextServer
    {
        public enum AutowrapMode : long
        {
            Off,
            Arbitrary,
            Word,
            WordSmart
        }
    }

    public partial class StyleBox : Resource
    {
        public float ContentMarginLeft { get; set; }
        public float ContentMarginRight { get; set; }
        public float ContentMarginTop { get; set; }
        public float ContentMarginBottom { get; set; }
    }

    public partial class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; }
        public Color BorderColor { get; set; }
        public Color ShadowColor { get; set; }
        public int ShadowSize { get; set; }
        public Vector2 ShadowOffset { get; set; }

        /// <summary>
        /// Border width and corner radius are dropped here, where Godot's StyleBoxFlat stores them
        /// for drawing.
        /// </summary>
        public void SetBorderWidthAll(int width)
        {
        }

        public void SetCornerRadiusAll(int radius)
        {
        }
    }

    public partial class Mesh : Resource
    {
    }

    public partial class SphereMesh : Mesh
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 1f;
        public int RadialSegments { get; set; } = 64;
        public int Rings { get; set; } = 32;
    }

    public partial class Material : Resource
    {
    }

    public partial class BaseMaterial3D : Material
    {
        public enum ShadingModeEnum : long
        {
            Unshaded,
            PerPixel
        }

        public enum TransparencyEnum : long
        {
            Disabled,
            Alpha
        }

        public Color AlbedoColor { get; set; } = Colors.White;
        public bool EmissionEnabled { get; set; }
        public Color Emission { get; set; }
        public float EmissionEnergyMultiplier { get; set; } = 1f;
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
        public TransparencyEnum Transparency { get; set; }
    }

    public partial class StandardMaterial3D : BaseMaterial3D
    {
    }

    public partial class Tween : RefCounted
    {
        /// <summary>
        /// The property is never changed, at once or over the duration, where a Godot tween
        /// animates it to finalVal.
        /// </summary>
        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) => new();
    }

    public partial class PropertyTweener : RefCounted
    {
    }

    public partial class RandomNumberGenerator : RefCounted
    {
        private Random _random = new(0);

        public void Randomize()
        {
            _random = new Random();
        }

        public float Randf() => _random.NextSingle();
        public float RandfRange(float from, float to) => from + (to - from) * _random.NextSingle();
        public int RandiRange(int from, int to) => _random.Next(from, to + 1);
    }

    public static class ResourceLoader
    {
        public enum CacheMode : long
        {
            Ignore,
            Reuse,
            Replace
        }

        /// <summary>A texture file that exists under res:// loads as a texture; a missing one gives null.</summary>
        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            var file = ProjectSettings.GlobalizePath(path);
            // Only a type an ImageTexture can be assigned to loads, and the cache mode is ignored;
            // Godot loads any resource type it can import.
            return File.Exists(file) && typeof(T).IsAssignableFrom(typeof(ImageTexture))
                ? ImageTexture.CreateFromImage(Image.LoadFromFile(file)) as T
                : null;
        }
    }

    /// <summary>
    /// Sections of key=value lines; values are written as Godot writes them: true/false, numbers
    /// and quoted strings.
    /// </summary>
    public partial class ConfigFile : RefCounted
    {
        private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

        public Error Load(string path)
        {
            var file = ProjectSettings.GlobalizePath(path);
            if (!File.Exists(file))
            {
                return Error.FileNotFound;
            }

            _sections.Clear();
            Dictionary<string, Variant> section = null;
            foreach (var line in File.ReadAllLines(file).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith(';')))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = _sections[line[1..^1]] = new Dictionary<string, Variant>();
                    continue;
                }

                var equals = line.IndexOf('=');
                if (section is null || equals < 0)
                {
                    return Error.ParseError;
                }

                section[line[..equals]] = ParseValue(line[(equals + 1)..]);
            }

            return Error.Ok;
        }

        public Error Save(string path)
        {
            var file = ProjectSettings.GlobalizePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var text = new StringBuilder();
            foreach (var (name, values) in _sections)
            {
                text.Append(text.Length > 0 ? "\n" : "").Append('[').Append(name).Append("]\n\n");
                foreach (var (key, value) in values)
                {
                    text.Append(key).Append('=').Append(FormatValue(value)).Append('\n');
                }
            }

            File.WriteAllText(file, text.ToString());
            return Error.Ok;
        }

        public Variant GetValue(string section, string key, Variant @default = default) =>
            _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : @default;

        public void SetValue(string section, string key, Variant value)
        {
            if (!_sections.TryGetValue(section, out var values))
            {
                values = _sections[section] = new Dictionary<string, Variant>();
            }

            values[key] = value;
        }

        public string[] GetSectionKeys(string section) => _sections.TryGetValue(section, out var values) ? values.Keys.ToArray() : Array.Empty<string>();

        private static string FormatValue(Variant value) => value.Obj switch
        {
            bool flag => flag ? "true" : "false",
            string text => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            _ => value.AsString()
        };

        private static Variant ParseValue(string text)
        {
            if (text.StartsWith('"') && text.EndsWith('"') && text.Length >= 2)
            {
                return text[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
            }

            if (text is "true" or "false")
            {
                return text == "true";
            }

            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
            {
                return whole;
            }

            // Values other than quoted strings, booleans and numbers, such as Vector2(...) text,
            // make double.Parse throw here, where Godot's ConfigFile reads them as their types.
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
