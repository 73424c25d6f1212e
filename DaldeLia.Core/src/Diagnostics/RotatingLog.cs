namespace DaldeLia.Core.Diagnostics;

/// <summary>Protokolldatei mit Rotation: über maxBytes wird sie nach .alt verschoben. Fehler beim Protokollieren werden
/// geschluckt.</summary>
public static class RotatingLog
{
    private static readonly object Gate = new();
    public static void Append(string path, string line, long maxBytes)
    {
        try
        {
            // The lock serializes writers within this process only.
            lock (Gate)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The size is checked before writing, so the file may exceed maxBytes by one line;
                // an existing .alt is overwritten.
                if (File.Exists(path) && new FileInfo(path).Length > maxBytes) File.Move(path, path + ".alt", overwrite: true);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch { /* Protokollfehler nie weiterreichen */ }
    }
}
