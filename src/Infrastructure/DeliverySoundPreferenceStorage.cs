namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Whether the delivery queue's alert sound is muted on this machine, kept encrypted per Windows
/// user like the other preferences.
/// </summary>
public class DeliverySoundPreferenceStorage
{
    private readonly string _storageFile;

    public DeliverySoundPreferenceStorage()
    {
        _storageFile = AppPaths.DeliverySoundPreferenceFile;
    }

    public DeliverySoundPreferenceStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void SaveMuted(bool muted)
    {
        ProtectedJsonFile.Write(_storageFile, muted);
    }

    /// <summary>
    /// Not muted when nothing was saved or the file can't be read.
    /// </summary>
    public bool LoadMuted() => ProtectedJsonFile.Read<bool>(_storageFile);
}
