namespace DaldeLia.App;

/// <summary>A font as a value (name, size, style, unit): equal fonts give equal keys, so a worker
/// thread can build its own Font from the key.</summary>
public readonly record struct FontKey(string Name, float Size, FontStyle Style, GraphicsUnit Unit)
{
    public static FontKey Of(Font f) => new(f.Name, f.Size, f.Style, f.Unit);
}
