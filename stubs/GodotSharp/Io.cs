// A stand-in for the Godot engine's C# API (files, config, JSON, images); it renders nothing. Files are real.
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Godot;

/// <summary>Godot's INI-like settings file: [section] headers, key=value lines, values in Godot's text form.</summary>
public class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : @default;

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var s)) _sections[section] = s = new();
        s[key] = value;
    }

    public Error Load(string path)
    {
        var file = ProjectPaths.Globalize(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']') { section = line[1..^1]; continue; }
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            SetValue(section, line[..eq].Trim(), ParseValue(line[(eq + 1)..].Trim()));
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var file = ProjectPaths.Globalize(path);
        var sb = new StringBuilder();
        foreach (var (name, values) in _sections)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(name).Append("]\n\n");
            foreach (var (k, v) in values) sb.Append(k).Append('=').Append(Format(v)).Append('\n');
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file, sb.ToString());
            return Error.Ok;
        }
        catch (IOException) { return Error.FileCantWrite; }
        catch (UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    private static string Format(Variant v) => v.Obj switch
    {
        null => "null",
        string s => Quote(s),
        bool b => b ? "true" : "false",
        double d => FormatFloat(d),
        float f => FormatFloat(f),
        Color c => $"Color({FormatFloat(c.R)}, {FormatFloat(c.G)}, {FormatFloat(c.B)}, {FormatFloat(c.A)})",
        Vector2 p => $"Vector2({FormatFloat(p.X)}, {FormatFloat(p.Y)})",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        var o => Quote(o.ToString() ?? ""),
    };

    internal static string FormatFloat(double d)
    {
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('I') ? s : s + ".0";
    }

    internal static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var ch in s)
            sb.Append(ch switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\t' => "\\t", '\r' => "\\r", _ => ch.ToString() });
        return sb.Append('"').ToString();
    }

    private static Variant ParseValue(string text)
    {
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            var sb = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                char ch = text[i];
                if (ch == '\\' && i + 1 < text.Length - 1)
                {
                    ch = text[++i];
                    sb.Append(ch switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => ch });
                }
                else sb.Append(ch);
            }
            return sb.ToString();
        }
        if (text == "true") return true;
        if (text == "false") return false;
        if (text == "null") return default;
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return Variant.From(l);
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        var open = text.IndexOf('(');
        if (open > 0 && text[^1] == ')')
        {
            var nums = text[(open + 1)..^1].Split(',').Select(p => float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f).ToArray();
            switch (text[..open])
            {
                case "Color" when nums.Length == 4: return new Color(nums[0], nums[1], nums[2], nums[3]);
                case "Vector2" when nums.Length == 2: return new Vector2(nums[0], nums[1]);
            }
        }
        // Text that matches none of the forms above, including constructors other than Color and
        // Vector2, comes back as a plain string here, unlike Godot's parser, which reports a parse
        // error.
        return text;
    }
}

public class FileAccess : RefCounted
{
    public static bool FileExists(string path) => File.Exists(ProjectPaths.Globalize(path));

    public static string GetFileAsString(string path)
    {
        var file = ProjectPaths.Globalize(path);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }
}

public class Json : Resource
{
    public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
    {
        var sb = new StringBuilder();
        Write(sb, data.Obj, indent, "", sortKeys, fullPrecision);
        return sb.ToString();
    }

    /// <summary>Godot writes 14 significant digits (17 with full precision), trailing zeros dropped but one kept after the point.</summary>
    private static string FormatNumber(double d, bool fullPrecision)
    {
        if (d == 0 || !double.IsFinite(d)) return d == 0 ? "0.0" : d.ToString(CultureInfo.InvariantCulture);
        int decimals = Math.Clamp((fullPrecision ? 17 : 14) - (int)Math.Floor(Math.Log10(Math.Abs(d))), 1, 99);
        string s = d.ToString("F" + decimals, CultureInfo.InvariantCulture).TrimEnd('0');
        return s.EndsWith('.') ? s + "0" : s;
    }

    private static void Write(StringBuilder sb, object? value, string indent, string current, bool sortKeys, bool fullPrecision)
    {
        string nl = indent.Length > 0 ? "\n" : "";
        string colon = indent.Length > 0 ? ": " : ":";
        string inner = current + indent;
        switch (value)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case string s: sb.Append(ConfigFile.Quote(s)); break;
            case double d: sb.Append(FormatNumber(d, fullPrecision)); break;
            case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            case Collections.Dictionary dict:
                var keys = dict.Keys.ToList();
                if (sortKeys) keys.Sort((a, b) => string.CompareOrdinal(a.ToString(), b.ToString()));
                sb.Append('{').Append(nl);
                for (int i = 0; i < keys.Count; i++)
                {
                    sb.Append(inner).Append(ConfigFile.Quote(keys[i].ToString())).Append(colon);
                    Write(sb, dict[keys[i]].Obj, indent, inner, sortKeys, fullPrecision);
                    if (i < keys.Count - 1) sb.Append(',');
                    sb.Append(nl);
                }
                sb.Append(current).Append('}');
                break;
            case System.Collections.IEnumerable list:
                var items = list.Cast<object?>().Select(o => o is Variant v ? v.Obj : o is float f ? (double)f : o is int n ? (long)n : o).ToList();
                sb.Append('[').Append(nl);
                for (int i = 0; i < items.Count; i++)
                {
                    sb.Append(inner);
                    Write(sb, items[i], indent, inner, sortKeys, fullPrecision);
                    if (i < items.Count - 1) sb.Append(',');
                    sb.Append(nl);
                }
                sb.Append(current).Append(']');
                break;
            default: sb.Append(ConfigFile.Quote(Variant.From(value).ToString())); break;
        }
    }
}

/// <summary>An RGBA8 pixel buffer; SavePng writes a real PNG of its size.</summary>
public class Image : Resource
{
    public enum Format { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5 }
    public enum Interpolation { Nearest = 0, Bilinear = 1, Cubic = 2 }

    private int _width;
    private int _height;
    private byte[] _data = System.Array.Empty<byte>();
    private Format _format = Format.Rgba8;
    private bool _mipmaps;

    /// <summary>
    /// Every format gets four bytes per pixel in this stub, and SavePng always writes 8-bit RGBA.
    /// Godot instead sizes and saves the buffer by its format.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _mipmaps = useMipmaps, _format = format, _data = new byte[width * height * 4] };

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var img = CreateEmpty(width, height, useMipmaps, format);
        int bpp = format switch { Format.L8 or Format.R8 => 1, Format.La8 or Format.Rg8 => 2, Format.Rgb8 => 3, _ => 4 };
        for (int i = 0; i < width * height && (i + 1) * bpp <= data.Length; i++)
        {
            // One- and two-byte formats are all read as grey and grey-alpha. The first byte of an
            // R8 or Rg8 pixel goes to all three colour channels, and an Rg8 second byte becomes
            // alpha. Godot keeps these bytes as red and green.
            byte r = data[i * bpp], g = bpp > 2 ? data[i * bpp + 1] : r, b = bpp > 2 ? data[i * bpp + 2] : r;
            byte a = bpp == 4 ? data[i * bpp + 3] : bpp == 2 ? data[i * bpp + 1] : (byte)255;
            img._data[i * 4] = r; img._data[i * 4 + 1] = g; img._data[i * 4 + 2] = b; img._data[i * 4 + 3] = a;
        }
        return img;
    }

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Image)base.Duplicate(subresources);
        copy._data = (byte[])_data.Clone();
        return copy;
    }

    /// <summary>
    /// Only the format tag changes; the pixels stay four bytes each, unlike Godot, which converts
    /// the pixel data to the new format.
    /// </summary>
    public void Convert(Format format) => _format = format;
    public Error Decompress() => Error.Ok;
    /// <summary>
    /// Only the flag is set and no smaller levels are built, unlike Godot, which generates the
    /// mipmap chain.
    /// </summary>
    public Error GenerateMipmaps(bool renormalize = false) { _mipmaps = true; return Error.Ok; }
    public Format GetFormat() => _format;
    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2I GetSize() => new(_width, _height);
    public bool HasMipmaps() => _mipmaps;
    public bool IsCompressed() => false;

    public Color GetPixel(int x, int y)
    {
        // Coordinates are not checked. An x past the width reads a pixel of the next row, and a
        // point past the buffer throws, unlike Godot, which reports an error and returns a default
        // colour.
        int i = (y * _width + x) * 4;
        return new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f);
    }

    public void SetPixel(int x, int y, Color color)
    {
        int i = (y * _width + x) * 4;
        _data[i] = ToByte(color.R); _data[i + 1] = ToByte(color.G); _data[i + 2] = ToByte(color.B); _data[i + 3] = ToByte(color.A);
    }

    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    /// <summary>Resamples to the new size by nearest pixel; the placeholder pixels carry no detail worth filtering.</summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        // The interpolation argument is ignored in this stub, unlike Godot, which filters by it.
        var data = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int sx = _width == 0 ? 0 : x * _width / width, sy = _height == 0 ? 0 : y * _height / height;
                if (_data.Length > 0) System.Array.Copy(_data, (sy * _width + sx) * 4, data, (y * width + x) * 4, 4);
            }
        _width = width; _height = height; _data = data;
    }

    public Error SavePng(string path)
    {
        try
        {
            var file = ProjectPaths.Globalize(path);
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (dir != null) Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, EncodePng());
            return Error.Ok;
        }
        catch (IOException) { return Error.FileCantWrite; }
        catch (UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    private byte[] EncodePng()
    {
        var raw = new MemoryStream();
        for (int y = 0; y < _height; y++)
        {
            raw.WriteByte(0);
            raw.Write(_data, y * _width * 4, _width * 4);
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, leaveOpen: true)) { raw.Position = 0; raw.CopyTo(zs); }

        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)_width);
        BigEndian(ihdr, 4, (uint)_height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 6; // colour type RGBA
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", System.Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        uint crc = Crc32(head.AsSpan(4, 4), 0xFFFFFFFFu);
        crc = Crc32(data, crc) ^ 0xFFFFFFFFu;
        var tail = new byte[4];
        BigEndian(tail, 0, crc);
        s.Write(tail);
    }

    private static uint Crc32(ReadOnlySpan<byte> data, uint crc)
    {
        foreach (var b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc;
    }

    private static void BigEndian(byte[] buf, int at, uint v)
    {
        buf[at] = (byte)(v >> 24); buf[at + 1] = (byte)(v >> 16); buf[at + 2] = (byte)(v >> 8); buf[at + 3] = (byte)v;
    }
}
