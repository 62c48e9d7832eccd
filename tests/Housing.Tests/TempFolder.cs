namespace Housing.Tests;

/// <summary>
/// A folder of its own for each test, for the INI and JSON files it writes.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("housing-tests-").FullName;

    public string Write(string fileName, string text)
    {
        var filePath = File(fileName);
        System.IO.File.WriteAllText(filePath, text);
        return filePath;
    }

    public string File(string fileName) => System.IO.Path.Combine(Path, fileName);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
