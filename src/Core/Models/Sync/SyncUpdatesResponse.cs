using Brilalin.LordaZo.Core.Models.Sync;
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// DTO para resposta de busca de atualizações do HUB
/// Contém o snapshot completo do estado atual do servidor
/// </summary>
public class SyncUpdatesResponse
{
    /// <summary>
    /// Timestamp do servidor para a próxima sincronização
    /// </summary>
    public DateTime SyncTimestamp { get; set; }

    /// <summary>
    /// Snapshots completos de produtos (upsert local)
    /// </summary>
    public List<ProductUpdateDto> Products { get; set; } = [];

    /// <summary>
    /// Snapshots completos de categorias (upsert local)
    /// </summary>
    public List<CategoryUpdateDto> Categories { get; set; } = [];

    /// <summary>
    /// Snapshots completos de usuários (upsert local)
    /// </summary>
    public List<UserUpdateDto> Users { get; set; } = [];

    /// <summary>
    /// Snapshots completos de lojas (upsert local)
    /// </summary>
    public List<StoreUpdateDto> Stores { get; set; } = [];

    /// <summary>
    /// Snapshots completos de métodos de pagamento (upsert local)
    /// </summary>
    public List<PaymentMethodUpdateDto> PaymentMethods { get; set; } = [];
    /// <summary>
    /// Fiscal document snapshots, each tied to its sale through OrderId. Like the other lists, it
    /// starts empty. If the hub leaves out the field, the deserialized response still holds an
    /// empty list instead of null. An explicit JSON null would still replace it.
    /// </summary>
    public List<FiscalDocumentUpdateDto> FiscalDocuments { get; set; } = [];

    /// <summary>
    /// Estado atual do caixa (se existir). Null quando não há caixa aberto.
    /// </summary>
    public ActiveCashRegisterDto? ActiveCashRegister { get; set; }

    /// <summary>
    /// Campos de versão mínima do Variants para Desktop e Mobile, e lista de
    /// terminais outdated para screen-lock. Null se Variants não configurado.
    /// </summary>
    public ClientCompatibilityDto? ClientCompatibility { get; set; }
}
