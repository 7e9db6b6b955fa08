/*
 * Category snapshot delivered in SyncUpdatesResponse.Categories, with an IsDeleted flag and a
 * SortOrder defaulting to 0; OfflineCredentialUpdateDto pairs a credential hash with a version and
 * timestamp.
 */
namespace Brilalin.LordaZo.Core.Models.Sync;

public class CategoryUpdateDto
{
    public Guid CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public Guid StoreId { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? ImagePath { get; set; }
    public bool IsDeleted { get; set; }
    public int SortOrder { get; set; } = 0;
}
public class OfflineCredentialUpdateDto
{
    public string Hash { get; set; } = string.Empty;
    public int Version { get; set; }
    public DateTime UpdatedAt { get; set; }
}
