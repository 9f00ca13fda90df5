using System.Text;

namespace App.Matching;

/// <summary>Writes text as UTF-8 <b>without BOM</b> — <c>WriteAllText(path, json, Encoding.UTF8)</c> adds a BOM.</summary>
internal static class Utf8FileWriter
{
    /// <summary>
    /// Passing false means no BOM is written.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    public static void WriteFile(string path, string json)
    {
        File.WriteAllText(path, json, Utf8NoBom);
    }
}
