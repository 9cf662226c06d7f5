/*
 * A Godot control that shows a series of text blocks as "rain": each visible character falls from
 * above the control, then arcs along a curve to its place in the wrapped text, over a backdrop of
 * drifting ambient characters. StartBlock resets the shared clock `_elapsed` and the `_waiting`
 * flag, then lays out one `LetterGlyph` per character of the current block. `_Process` advances
 * the clock and queues a redraw every frame, and `_Draw` computes every position from the clock
 * alone. Enter, Space or a left click first skips to the finished state, then moves to the next
 * block, wrapping to the first after the last.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AboutTextRain : Control
{
    /// <summary>
    /// Used when the caller passes no blocks or only blank ones. The "**" markers are stripped
    /// before layout, so they are never drawn. The first wrapped line of each block is drawn
    /// larger, and any line ending in a colon is coloured as a heading.
    /// </summary>
    private static readonly string[] DefaultBlocks =
    {
        "Decrypting",
        "**EVE Market Ninja** is KSS-classified market PvP intelligence technology designed to give capsuleers a tactical advantage across the markets of New Eden.\n\nThe system is engineered to identify high-value opportunities, expose competitive buy orders, compare regional demand, and support faster liquidation and hauling decisions.\n\nBuilt as a focused operational interface, EVE Market Ninja transforms market data into actionable intelligence for pilots who treat trade like warfare.",
        "Market Reconnaissance\n\nSearch, compare, and evaluate buy-order activity across New Eden using a focused interface built for rapid market decisions.",
        "Market PvP Support\n\nIdentify profitable destinations, compare regional demand, and make informed hauling and liquidation choices before competing traders can react.",
        "Produced Under Contract\n\nEVE Market Ninja was produced under contract by **Brightwave Labs -- your source for all things tech.**\n\nBrightwave Labs provides advanced technical systems, applied intelligence tools, and next-generation software engineered for demanding operational environments.",
        "Program Information\n\n**Program Type:**\nStrategic market intelligence suite\n\n**Primary Use:**\nCompetitive buy-order analysis across New Eden\n\n**Operational Status:**\nRestricted capsuleer deployment\n\n**Authority:**\nProduced and deployed under restricted-use doctrine for advanced market operations.\n\n**Distribution:**\nUse, dissemination, and distribution are controlled under CONCORD-aligned compliance rules.",
        "CONCORD Compliance Directive\n\n**Restricted use, dissemination, and distribution**\n\nThe use, dissemination, and distribution of this program are subject to applicable **CONCORD laws and directives**.\n\nFailure to comply may result in enforcement action, asset seizure, access revocation, or the **termination of your clone**.",
        "**KSS Classified**     **Brightwave Labs**     **CONCORD Restricted**\n\n**Produced under contract by Brightwave Labs.**",
    };

    /// <summary>
    /// Cyan is used for rain, shadows and the prompt, gold for headings and the faint ambient
    /// highlight, and paper for body letters.
    /// </summary>
    private readonly Color _cyan;
    private readonly Color _gold;
    private readonly Color _paper;
    private readonly string[] _blocks;
    /// <summary>
    /// Seeded in `_Ready`. All randomness is drawn when glyphs are built, so a block's paths stay
    /// fixed while it plays.
    /// </summary>
    private readonly RandomNumberGenerator _rng = new();
    private readonly List<LetterGlyph> _glyphs = new();
    /// <summary>
    /// The count is derived from the control's size when the list is built. It is rebuilt only when
    /// empty, so it does not follow later resizes.
    /// </summary>
    private readonly List<AmbientRainGlyph> _ambientRain = new();
    private int _blockIndex;
    /// <summary>
    /// Seconds since the current block started, driving both the letters and the ambient rain.
    /// </summary>
    private float _elapsed;
    /// <summary>
    /// Once true, the prompt is shown and the next input advances instead of skipping.
    /// </summary>
    private bool _waiting;

    public AboutTextRain(Color cyan, Color gold, Color paper, IReadOnlyList<string>? blocks = null)
    {
        _cyan = cyan;
        _gold = gold;
        _paper = paper;
        // Whitespace-only blocks are dropped. With the fallback below, `_blocks` is never empty,
        // which CurrentText and Advance rely on.
        _blocks = blocks?.Where(block => !string.IsNullOrWhiteSpace(block)).ToArray() ?? DefaultBlocks;
        if (_blocks.Length == 0)
            _blocks = DefaultBlocks;
        // Focus is needed so GrabFocus in StartBlock works and key events reach `_GuiInput`.
        // Clipping hides letters that start above the top edge.
        FocusMode = FocusModeEnum.All;
        ClipContents = true;
    }

    public override void _Ready()
    {
        _rng.Randomize();
        SetProcess(true);
        BuildAmbientRain();
        Restart();
    }

    public void Restart()
    {
        _blockIndex = 0;
        StartBlock();
    }

    public override void _Process(double delta)
    {
        _elapsed += (float)delta;
        // The threshold grows by 0.01 s per glyph, e.g. 300 glyphs gives 5.4 s. The latest a glyph
        // can finish is 1.82 + 0.01 × count s, so this always falls after the last letter lands.
        if (!_waiting && _elapsed > 2.4f + _glyphs.Count * 0.01f)
            _waiting = true;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Echo events are ignored so that holding a key does not race through blocks.
        if (@event is InputEventKey key && key.Pressed && !key.Echo)
        {
            if (key.Keycode == Key.Enter || key.Keycode == Key.KpEnter || key.Keycode == Key.Space)
            {
                Advance();
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
        {
            Advance();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Draw()
    {
        var size = Size;
        // Below 20 px in either dimension, nothing is drawn.
        if (size.X < 20 || size.Y < 20) return;

        var font = ThemeDB.FallbackFont;

        DrawRect(new Rect2(Vector2.Zero, size), new Color(0, 0, 0, 0.1f));
        DrawAmbientRain(font);
        DrawFlyingLetters(font);

        if (_waiting)
        {
            // On the last block, the next advance wraps back to the first, so the prompt says
            // restart.
            var prompt = _blockIndex >= _blocks.Length - 1 ? "END OF FILE // ENTER TO RESTART" : "ENTER // CONTINUE DECRYPTION";
            // Alpha pulses between 0.2 and 0.9.
            var alpha = 0.55f + 0.35f * Mathf.Sin(_elapsed * 5f);
            // The prompt is right-aligned in a 250 px box that ends 10 px from the right edge,
            // with its baseline 10 px above the bottom.
            DrawString(font, new Vector2(size.X - 260, size.Y - 10), prompt, HorizontalAlignment.Right, 250, 10, new Color(_cyan, alpha));
        }
    }

    private void Advance()
    {
        // The first press only skips the animation. Raising the clock to at least 10 s puts every
        // letter whose delay plus rain and fly time is under that at its target.
        if (!_waiting)
        {
            _waiting = true;
            _elapsed = Math.Max(_elapsed, 10f);
            QueueRedraw();
            return;
        }

        // Past the last block, the index returns to 0.
        _blockIndex = _blockIndex >= _blocks.Length - 1 ? 0 : _blockIndex + 1;
        StartBlock();
    }

    private void StartBlock()
    {
        _elapsed = 0;
        _waiting = false;
        // This rebuilds the ambient rain only if it is empty, for example if it was cleared.
        if (_ambientRain.Count == 0) BuildAmbientRain();
        BuildLetterGlyphs();
        // Focus is taken so that keyboard input keeps arriving here.
        GrabFocus();
        QueueRedraw();
    }

    /// <summary>
    /// The clamp keeps the index inside the array.
    /// </summary>
    private string CurrentText() => _blocks[Math.Clamp(_blockIndex, 0, _blocks.Length - 1)];

    private void BuildLetterGlyphs()
    {
        _glyphs.Clear();
        var font = ThemeDB.FallbackFont;
        // Text wraps to the width minus 36 px margins on each side, but never to less than 120 px.
        var maxWidth = Math.Max(120f, Size.X - 72f);
        // Lines are spaced 18 px apart, and blank paragraphs still take a line.
        var lines = WrapText(font, CurrentText().Replace("**", ""), 14, 18, maxWidth);
        var blockHeight = lines.Count * 18f;
        var x0 = 36f;
        // The block sits slightly above centre and at least 20 px from the top. For example, a
        // height of 400 with 10 lines gives (400 − 180) × 0.48 = 105.6.
        var y0 = Math.Max(20f, (Size.Y - blockHeight) * 0.48f);
        var globalIndex = 0;

        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var line = lines[lineIndex];
            var heading = lineIndex == 0 || line.EndsWith(":", StringComparison.Ordinal);
            var fontSize = lineIndex == 0 ? 18 : 14;
            var x = x0;

            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                var charText = ch.ToString();
                // Each character is measured alone, so kerning is ignored, and the sum can differ
                // from the whole-string width WrapText used.
                var charWidth = font.GetStringSize(charText, HorizontalAlignment.Left, -1, fontSize).X;
                // Characters that would pass the right margin are dropped rather than wrapped. Each
                // line was wrapped at the size it is drawn, so only a word wider than a line is cut.
                if (x + charWidth > Size.X - 30f) break;
                // Whitespace moves the pen but gets no glyph, so spaces do not add to the stagger.
                if (char.IsWhiteSpace(ch))
                {
                    x += charWidth;
                    continue;
                }

                var target = new Vector2(x, y0 + lineIndex * 18f);
                // The fall column is jittered ±28 px from the target and kept inside the control.
                var rainX = Mathf.Clamp(target.X + _rng.RandfRange(-28f, 28f), 0f, Math.Max(1f, Size.X - 12f));
                // Letters start between 36 and 230 px above the top edge.
                var start = new Vector2(rainX, _rng.RandfRange(-230f, -36f));
                // The fall ends 72–190 px below the target, but no lower than 10 px above the
                // bottom edge.
                var rainEnd = new Vector2(rainX, Mathf.Min(Size.Y - 10f, target.Y + _rng.RandfRange(72f, 190f)));
                // The delay staggers letters by 0.01 s in reading order plus up to 0.16 s of
                // jitter. The fall takes 0.42–0.72 s and the flight 0.55–0.9 s.
                _glyphs.Add(new LetterGlyph(ch, start, rainEnd, target, 0.05f + globalIndex * 0.01f + _rng.RandfRange(0f, 0.16f), _rng.RandfRange(0.42f, 0.72f), _rng.RandfRange(0.55f, 0.9f), fontSize, heading));
                globalIndex++;
                x += charWidth;
            }
        }
    }

    private void BuildAmbientRain()
    {
        _ambientRain.Clear();
        // About one drop per 1350 square px, clamped to 220–520. For example, 800×600 gives 355.
        var count = Math.Clamp((int)(Size.X * Size.Y / 1350f), 220, 520);
        for (var i = 0; i < count; i++)
        {
            // The character codes run from '!' to 'Z'. X and Start are fractions of the width and
            // cycle, and Speed is cycles per second. The last two values are font size and trail
            // length in px.
            _ambientRain.Add(new AmbientRainGlyph(
                (char)_rng.RandiRange(33, 90),
                _rng.Randf(),
                _rng.Randf(),
                _rng.RandfRange(0.06f, 0.21f),
                _rng.RandfRange(0.08f, 0.42f),
                _rng.RandfRange(8f, 16f),
                _rng.RandfRange(8f, 42f)));
        }
    }

    private void DrawAmbientRain(Font font)
    {
        if (_ambientRain.Count == 0) BuildAmbientRain();
        foreach (var drop in _ambientRain)
        {
            // Each drop cycles through 1.18 heights, shifted up by 0.12, so it runs from above the
            // top to just past the bottom before wrapping. For example, Start 0.5, Speed 0.1 and
            // 10 s give 0.32, which maps to y = 0.2 × height.
            var y = ((drop.Start + _elapsed * drop.Speed) % 1.18f) * Size.Y - Size.Y * 0.12f;
            var x = drop.X * Size.X;
            // Brightness flickers between 0.3 and 1.0 of the drop's alpha.
            var flicker = 0.65f + 0.35f * Mathf.Sin((_elapsed + drop.Start) * 11f);
            var color = new Color(_cyan, drop.Alpha * flicker);
            DrawString(font, new Vector2(x, y), drop.Character.ToString(), HorizontalAlignment.Left, -1, (int)drop.FontSize, color);
            // Brighter drops get a faint gold copy 14 px above.
            if (drop.Alpha > 0.22f)
                DrawString(font, new Vector2(x, y - 14f), drop.Character.ToString(), HorizontalAlignment.Left, -1, (int)drop.FontSize, new Color(_gold, drop.Alpha * 0.16f));

            // The trail uses Trail/10 copies, clamped to 1–4. A trail of 27 gives 2 copies, 11 and
            // 23 px up, each dimmer by its index.
            var segments = (int)Mathf.Clamp(drop.Trail / 10f, 1f, 4f);
            for (var segment = 1; segment <= segments; segment++)
            {
                DrawString(font, new Vector2(x, y - segment * drop.Trail * 0.42f), drop.Character.ToString(), HorizontalAlignment.Left, -1, (int)Mathf.Max(7f, drop.FontSize - 1f), new Color(_cyan, drop.Alpha * 0.12f / segment));
            }
        }
    }

    private void DrawFlyingLetters(Font font)
    {
        foreach (var letter in _glyphs)
        {
            var local = _elapsed - letter.Delay;
            var total = Mathf.Clamp(local / (letter.RainDuration + letter.FlyDuration), 0f, 1f);
            // A letter is not drawn until its delay has passed.
            if (total <= 0f) continue;

            Vector2 pos;
            float flyT;
            // First the letter falls straight to RainEnd, then it flies to its target along an
            // eased curve.
            if (local < letter.RainDuration)
            {
                var rainT = Mathf.Clamp(local / letter.RainDuration, 0f, 1f);
                pos = letter.Start.Lerp(letter.RainEnd, rainT);
                flyT = 0f;
            }
            else
            {
                var raw = Mathf.Clamp((local - letter.RainDuration) / letter.FlyDuration, 0f, 1f);
                var eased = EaseOutCubic(raw);
                // The control point sits midway across, with a per-letter sideways offset up to
                // ±34 px, and 42 px above the higher endpoint, so the arc bulges upward.
                var control = new Vector2((letter.RainEnd.X + letter.Target.X) * 0.5f + Mathf.Sin(letter.Delay * 31f) * 34f, Math.Min(letter.RainEnd.Y, letter.Target.Y) - 42f);
                pos = QuadraticBezier(letter.RainEnd, control, letter.Target, eased);
                flyT = raw;
            }

            // Over the last 8% of the flight, this ramps from 0 to 1 and fades in a cyan echo at
            // the exact target.
            var landing = flyT > 0.92f ? (flyT - 0.92f) / 0.08f : 0f;
            // Opacity rises with progress from 0.30 for headings or 0.22 for body text up to full.
            var main = letter.IsHeading ? new Color(_gold, 0.30f + 0.70f * Math.Max(total, flyT)) : new Color(_paper, 0.22f + 0.78f * Math.Max(total, flyT));
            // A cyan shadow 2 px below fades out as the flight completes.
            DrawString(font, pos + new Vector2(0, 2), letter.Character.ToString(), HorizontalAlignment.Left, -1, letter.FontSize, new Color(_cyan, 0.16f * (1 - flyT)));
            DrawString(font, pos, letter.Character.ToString(), HorizontalAlignment.Left, -1, letter.FontSize, main);
            if (landing > 0)
                DrawString(font, letter.Target, letter.Character.ToString(), HorizontalAlignment.Left, -1, letter.FontSize, new Color(_cyan, 0.22f * landing));
        }
    }

    /// <summary>
    /// Greedy word wrap per newline-separated paragraph, where repeated spaces collapse. A word
    /// wider than the width still gets a line to itself.
    /// </summary>
    private static List<string> WrapText(Font font, string text, int fontSize, int firstLineFontSize, float width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(paragraph))
            {
                lines.Add("");
                continue;
            }
            var current = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = string.IsNullOrWhiteSpace(current) ? word : current + " " + word;
                // Only candidates for the first output line use the larger font size.
                var measured = font.GetStringSize(candidate, HorizontalAlignment.Left, -1, lines.Count == 0 ? firstLineFontSize : fontSize).X;
                if (measured <= width)
                {
                    current = candidate;
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(current)) lines.Add(current);
                current = word;
            }
            if (!string.IsNullOrWhiteSpace(current)) lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Fast start, slow finish. For example, 0.5 becomes 0.875.
    /// </summary>
    private static float EaseOutCubic(float value) => 1f - Mathf.Pow(1f - value, 3f);
    /// <summary>
    /// Passes through a at t = 0 and c at t = 1, pulled toward b in between.
    /// </summary>
    private static Vector2 QuadraticBezier(Vector2 a, Vector2 b, Vector2 c, float t)
    {
        var inv = 1f - t;
        return a * inv * inv + b * 2f * inv * t + c * t * t;
    }

    /// <summary>
    /// Delay and both durations are in seconds, and Start, RainEnd and Target are in the control's
    /// local pixels.
    /// </summary>
    private readonly record struct LetterGlyph(char Character, Vector2 Start, Vector2 RainEnd, Vector2 Target, float Delay, float RainDuration, float FlyDuration, int FontSize, bool IsHeading);
    /// <summary>
    /// X and Start are 0–1 fractions of the width and the rain cycle.
    /// </summary>
    private readonly record struct AmbientRainGlyph(char Character, float X, float Start, float Speed, float Alpha, float FontSize, float Trail);
}
