/*
 * Saves and restores the open sale tabs as plain, unencrypted JSON so they survive a restart. Save
 * writes a temporary file and then moves it over the real one. Both Save and Load swallow errors,
 * so a disk problem does not interrupt the cashier. Load returns null when nothing usable is on
 * disk, and it drops tabs whose item list is missing.
 */
using System.IO;
using System.Text.Json;

namespace Brilalin.LordaZo.Infrastructure;

public class TabStateStorage
{
    /// <summary>
    /// Case-insensitive matching lets files whose property names differ only in casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _storageFile;

    public TabStateStorage()
        : this(AppPaths.TabStateFile)
    {
    }

    public TabStateStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void Save(StoredTabState state)
    {
        try
        {
            var directory = Path.GetDirectoryName(_storageFile);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The move with overwrite replaces the file in one step, so a crash while writing
            // leaves the previous file intact rather than a truncated one.
            var tempFile = _storageFile + ".tmp";
            File.WriteAllText(tempFile, JsonSerializer.Serialize(state));
            File.Move(tempFile, _storageFile, overwrite: true);
        }
        catch (Exception)
        {
            // Best effort: falha de escrita não deve interromper o operador de caixa.
        }
    }

    public StoredTabState? Load()
    {
        try
        {
            if (!File.Exists(_storageFile))
            {
                return null;
            }

            // If the file holds a null Tabs array, the filter below throws, and the catch turns
            // that into a null result.
            var state = JsonSerializer.Deserialize<StoredTabState>(File.ReadAllText(_storageFile), JsonOptions);
            if (state == null)
            {
                return null;
            }

            // Tabs whose Items are null are dropped, while a tab with an empty item list is kept.
            state.Tabs = state.Tabs.Where(t => t.Items != null).ToList();
            return state;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// The open sale tabs as saved to disk, with the cash register they were opened under.
/// </summary>
public class StoredTabState
{
    public Guid? CashRegisterId { get; set; }
    public Guid? ActiveTabId { get; set; }
    public List<StoredTab> Tabs { get; set; } = [];
}

public class StoredTab
{
    public Guid Id { get; set; }
    public int Number { get; set; }
    public string? Label { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? RetainedFromCashRegisterId { get; set; }
    public decimal DeliveryFee { get; set; }
    public Guid? CustomerOrderId { get; set; }
    public Guid? TableTabId { get; set; }
    public int? TableNumber { get; set; }
    public List<Guid> TableOrderIds { get; set; } = [];
    public List<Brilalin.LordaZo.Core.Models.Cart.CartItemDto>? Items { get; set; }
}
