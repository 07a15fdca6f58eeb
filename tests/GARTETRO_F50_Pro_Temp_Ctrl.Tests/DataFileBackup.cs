using System;
using System.IO;

/// <summary>Keeps a file as it was before a test and puts it back (or removes it) afterwards.</summary>
internal sealed class DataFileBackup : IDisposable
{
    private readonly string _path;
    private readonly byte[]? _original;

    public DataFileBackup(string path)
    {
        _path = path;
        // Null marks a file that did not exist, so Dispose deletes whatever the test created.
        _original = File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Dispose()
    {
        if (_original != null) File.WriteAllBytes(_path, _original);
        else if (File.Exists(_path)) File.Delete(_path);
    }
}
