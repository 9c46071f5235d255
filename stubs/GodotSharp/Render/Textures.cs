// A stand-in for the Godot engine's C# API (image, layered and gradient textures); it renders nothing.
#nullable disable
using System.Collections.Generic;

namespace Godot;

/// <summary>Keeps the image it was made from.</summary>
public class ImageTexture : Texture2D
{
    Image _image;

    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };

    public override Image GetImage() => _image;
}

public class TextureLayered : Texture
{
}

/// <summary>Keeps the layer images it was given.</summary>
public class ImageTextureLayered : TextureLayered
{
    readonly List<Image> _layers = new();

    public Error CreateFromImages(Godot.Collections.Array<Image> images)
    {
        _layers.Clear();
        foreach (var image in images) _layers.Add(image);
        return Error.Ok;
    }
}

public class Texture2DArray : ImageTextureLayered
{
}

public class Gradient : Resource
{
    public float[] Offsets { get; set; } = [0f, 1f];
    public Color[] Colors { get; set; } = [new(0, 0, 0), new(1, 1, 1)];

    public void SetColor(int point, Color color)
    {
        var colors = Colors;
        colors[point] = color;
        Colors = colors;
    }
}

public class GradientTexture2D : Texture2D
{
    public enum FillEnum { Linear = 0, Radial = 1 }

    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
}
