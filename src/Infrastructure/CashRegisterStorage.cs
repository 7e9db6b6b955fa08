using System.IO;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Caixa aberto neste terminal, se este terminal é o dono e o usuário dono, criptografados com
/// DPAPI para o usuário atual do Windows.
/// </summary>
public class CashRegisterStorage
{
    private readonly string _storageFile;

    public CashRegisterStorage()
    {
        _storageFile = AppPaths.CashRegisterFile;
    }

    public CashRegisterStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void SaveCashRegisterId(Guid cashRegisterId, bool isOwner, Guid? ownerUserId)
    {
        ProtectedJsonFile.Write(_storageFile, new CashRegisterData(cashRegisterId, isOwner, ownerUserId));
    }

    public bool HasCashRegisterId() => Load() is not null;

    public Guid? LoadCashRegisterId() => Load()?.CashRegisterId;

    /// <summary>
    /// False when nothing is saved.
    /// </summary>
    public bool LoadIsOwner() => Load()?.IsOwner ?? false;

    public Guid? LoadOwnerUserId() => Load()?.OwnerUserId;

    public void Clear()
    {
        if (File.Exists(_storageFile))
        {
            File.Delete(_storageFile);
        }
    }

    /// <summary>
    /// Null when nothing was saved or the file can't be decrypted or parsed.
    /// </summary>
    private CashRegisterData? Load() => ProtectedJsonFile.Read<CashRegisterData>(_storageFile);

    private record CashRegisterData(Guid CashRegisterId, bool IsOwner, Guid? OwnerUserId);
}
