/*
 * Wraps a store's delivery HTTP routes for the desktop client and turns an opened order into cart
 * lines. Session and order actions go through SendAsync, which never throws. It hands back either
 * the parsed body or a message for the operator, taken from the server's problem response or built
 * from the status code. Polls, feeds and menu pause calls instead turn any exception into null.
 * BuildCartAsync reads each order item's stored selection JSON and requires the product in the
 * local product cache. It prices the line from the selection, and items that fail come back as a
 * list of names.
 */
using System.Net.Http;
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Delivery;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Implementação do serviço de entrega (ver <see cref="IDeliveryService"/>).
/// </summary>
public class DeliveryService : IDeliveryService
{
    private readonly ApiClient _apiClient;
    private readonly IProductCacheRepository _productCache;

    public DeliveryService(ApiClient apiClient, IProductCacheRepository productCache)
    {
        _apiClient = apiClient;
        _productCache = productCache;
    }

    // ---------- operações com retorno de erro guiado ----------

    /// <summary>POST que devolve (resultado, mensagem de erro guiado). Sem exceção: o bloco se
    /// mantém responsivo e o operador orienta o cliente com a mensagem do servidor.</summary>
    private async Task<(T? Result, string? Error)> SendAsync<T>(string endpoint, object body)
    {
        // Any exception, from the transport or from deserializing a success body, lands in the
        // catch. Callers therefore only need to check whether Error is null.
        try
        {
            var response = await _apiClient.PostRawAsync(endpoint, body);
            var rawBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // A success with an empty or whitespace body gives a null result and a null error.
                // Callers that judge success by a non-null result, such as CloseSessionAsync and
                // AcknowledgeAsync, then return false.
                T? value = string.IsNullOrWhiteSpace(rawBody)
                    ? default
                    : JsonSerializer.Deserialize<T>(rawBody, SelectionJsonOptions);
                return (value, null);
            }

            // On a non-success status the body is read as a ProblemDetails response to find text
            // for the operator.
            return (default, ExtractProblemMessage(rawBody, response.StatusCode));
        }
        catch (Exception)
        {
            return (default, "Sem conexão com o servidor.");
        }
    }

    /// <summary>Extrai o <c>detail</c> do ProblemDetails; quando ausente, mensagem genérica por status.</summary>
    internal static string ExtractProblemMessage(string rawBody, System.Net.HttpStatusCode statusCode)
    {
        // Preference is detail, then title, then a generic text. For example, a 409 with
        // {"title":"Conflict","detail":""} returns "Conflict", and a 401 with a non-JSON body
        // returns the session-expired message.
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which falls through to
            // the generic message below.
            using var problem = JsonDocument.Parse(rawBody);
            var root = problem.RootElement;

            if (root.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(detail.GetString()))
            {
                return detail.GetString()!;
            }

            if (root.TryGetProperty("title", out var title)
                && title.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(title.GetString()))
            {
                return title.GetString()!;
            }
        }
        catch (JsonException)
        {
            // corpo não é ProblemDetails — cai no genérico abaixo
        }

        // Only 401 gets a specific text; any other status is echoed as its number, so 500 gives "O
        // servidor recusou a operação (500).".
        return statusCode == System.Net.HttpStatusCode.Unauthorized
            ? "Sessão expirada. Faça login novamente."
            : $"O servidor recusou a operação ({(int)statusCode}).";
    }

    /// <summary>
    /// Opens the delivery session tied to a cash register with a default fee. The created session
    /// comes back on success, otherwise the operator message.
    /// </summary>
    public async Task<(DeliverySessionDto? Session, string? Error)> OpenSessionAsync(
        Guid storeId, Guid cashRegisterId, decimal defaultDeliveryFee)
    {
        return await SendAsync<DeliverySessionDto>(
            $"/{storeId}/delivery/session/open",
            new OpenDeliverySessionRequest { CashRegisterId = cashRegisterId, DefaultDeliveryFee = defaultDeliveryFee });
    }

    public async Task<(bool Success, string? Error)> CloseSessionAsync(Guid storeId)
    {
        // Close sends an empty JSON object as the body and still expects the session back in the
        // response.
        var (result, error) = await SendAsync<DeliverySessionDto>(
            $"/{storeId}/delivery/session/close", new { });
        // Success means a session body was parsed; the error text passes through unchanged.
        return (result != null, error);
    }

    /// <summary>
    /// Unlike the order actions, polling turns every failure into null, so a missed poll simply
    /// waits for the next one.
    /// </summary>
    public async Task<DeliveryQueueDto?> PollQueueAsync(Guid storeId)
    {
        try
        {
            return await _apiClient.PostAsync<object, DeliveryQueueDto>(
                $"/{storeId}/delivery/queue/poll", new { });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// paymentMethod is optional and is serialized as null when omitted.
    /// </summary>
    public async Task<(DeliveryOrderDto? Order, string? Error)> AcceptAsync(
        Guid storeId, Guid deliveryOrderId, string? paymentMethod = null)
    {
        return await SendAsync<DeliveryOrderDto>(
            $"/{storeId}/delivery/orders/{deliveryOrderId}/accept",
            new { deviceId = "Desktop", paymentMethod });
    }

    /// <summary>
    /// step is sent as given; this class does not check it against any list of stages.
    /// </summary>
    public async Task<(DeliveryOrderDto? Order, string? Error)> AdvanceAsync(
        Guid storeId, Guid deliveryOrderId, string step)
    {
        return await SendAsync<DeliveryOrderDto>(
            $"/{storeId}/delivery/orders/{deliveryOrderId}/advance",
            new { step, deviceId = "Desktop" });
    }

    public async Task<CompletedTodayDto?> GetCompletedTodayAsync(Guid storeId)
    {
        try
        {
            return await _apiClient.GetAsync<CompletedTodayDto>(
                $"/{storeId}/delivery/orders/completed-today");
        }
        catch (Exception)
        {
            // Feed tardio — o poll da fila continua valendo; a próxima tentativa refaz.
            return null;
        }
    }

    public async Task<(DeliveryOrderDto? Order, string? Error)> RetrySaleAsync(
        Guid storeId, Guid deliveryOrderId)
    {
        return await SendAsync<DeliveryOrderDto>(
            $"/{storeId}/delivery/orders/{deliveryOrderId}/retry-sale", new { });
    }

    /// <summary>
    /// Cancel and reject post the same body shape, reason plus device, and differ only in route.
    /// </summary>
    public async Task<(DeliveryOrderDto? Order, string? Error)> CancelAsync(
        Guid storeId, Guid deliveryOrderId, string reason)
    {
        return await SendAsync<DeliveryOrderDto>(
            $"/{storeId}/delivery/orders/{deliveryOrderId}/cancel",
            new { reason, deviceId = "Desktop" });
    }

    public async Task<(DeliveryOrderDto? Order, string? Error)> RejectAsync(
        Guid storeId, Guid deliveryOrderId, string reason)
    {
        return await SendAsync<DeliveryOrderDto>(
            $"/{storeId}/delivery/orders/{deliveryOrderId}/reject",
            new { reason, deviceId = "Desktop" });
    }

    /// <summary>
    /// terminalId travels in the query string, not in the path.
    /// </summary>
    public async Task<TerminalFeedDto?> GetTerminalFeedAsync(Guid storeId, Guid terminalId)
    {
        try
        {
            return await _apiClient.GetAsync<TerminalFeedDto>(
                $"/{storeId}/delivery/terminal-feed?terminalId={terminalId}");
        }
        catch (Exception)
        {
            return null; // feed tardio — a próxima tentativa refaz
        }
    }

    public async Task<bool> AcknowledgeAsync(Guid storeId, Guid orderId, Guid terminalId)
    {
        // Only the presence of a parsed body counts. The error text is discarded, so the caller
        // gets a plain bool.
        var (result, _) = await SendAsync<object>(
            $"/{storeId}/delivery/orders/{orderId}/terminal-ack", new { terminalId });
        return result != null;
    }

    // ---------- Pausa de produtos (disponibilidade do cardápio) ----------

    public Task<MenuPauseResultDto?> SetProductSoldOutAsync(
        Guid storeId, Guid productId, bool soldOut,
        MenuPauseDuration duration = MenuPauseDuration.Today)
        => PutSoldOutAsync($"/{storeId}/products/{productId}/menu/sold-out", soldOut, duration);

    /// <summary>
    /// Product and addon pauses share PutSoldOutAsync and differ only in route; duration defaults
    /// to Today.
    /// </summary>
    public Task<MenuPauseResultDto?> SetAddonSoldOutAsync(
        Guid storeId, Guid addonId, bool soldOut,
        MenuPauseDuration duration = MenuPauseDuration.Today)
        => PutSoldOutAsync($"/{storeId}/addons/{addonId}/sold-out", soldOut, duration);

    /// <summary>
    /// null means the request failed, while an empty list is a valid answer.
    /// </summary>
    public async Task<IReadOnlyList<MenuAddonAvailabilityDto>?> GetMenuAddonAvailabilityAsync(Guid storeId)
    {
        try
        {
            return await _apiClient.GetAsync<List<MenuAddonAvailabilityDto>>(
                $"/{storeId}/addons/menu-availability");
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<MenuPauseResultDto?> PutSoldOutAsync(
        string endpoint, bool soldOut, MenuPauseDuration duration)
    {
        try
        {
            // The duration enum is sent as its member name via ToString, e.g. "Today", not as its
            // numeric value.
            return await _apiClient.PutAsync<object, MenuPauseResultDto>(
                endpoint, new { soldOut, duration = duration.ToString() });
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------- Pedido aberto → carrinho ----------

    private static readonly JsonSerializerOptions SelectionJsonOptions =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Names and prices on each line come from the selection stored with the order, not from the
    /// cache. The cached product is only checked for presence and read for its base variation name.
    /// </summary>
    public async Task<(List<CartItemDto> Items, List<string> MissingProductNames)> BuildCartAsync(
        DeliveryOrderDto order)
    {
        var items = new List<CartItemDto>();
        var missing = new List<string>();

        // Items are handled in order, so the cart keeps the order's sequence with missing items
        // left out.
        foreach (var orderItem in order.Items)
        {
            MenuItemSelectionDto? selection;
            try
            {
                // Malformed JSON is caught and treated like a null selection, and the literal JSON
                // null also yields null.
                selection = JsonSerializer.Deserialize<MenuItemSelectionDto>(
                    orderItem.SelectionJson, SelectionJsonOptions);
            }
            catch (JsonException)
            {
                selection = null;
            }

            if (selection == null)
            {
                // The missing list gets the order item's own ProductName, since no selection could
                // be read.
                missing.Add(orderItem.ProductName);
                continue;
            }

            // The cache is queried by the product id's string form; a product absent from the
            // cache skips the line even if the selection is complete.
            var product = await _productCache.GetProductByIdAsync(selection.ProductId.ToString());
            if (product == null)
            {
                missing.Add(orderItem.ProductName);
                continue;
            }

            // Adicionais: preço efetivo vindo da seleção (selection.Addons[].effectivePrice);
            // AdditionalPrice dos itens deriva dele.
            var selectedAddonItems = (selection.Addons ?? new List<MenuAddonSelectionDto>())
                .Select(a => new SelectedAddonItem
                {
                    Addon = new ProductAddonDto
                    {
                        AddonProductId = a.AddonId,
                        AddonProductName = a.Name,
                        AdditionalPrice = a.EffectivePrice,
                        InclusionType = a.InclusionType
                    },
                    Quantity = a.Quantity
                }).ToList();

            // Each addon's effective price is multiplied by its quantity; e.g. two addons at 3.00
            // plus one at 1.50 give 7.50.
            var addonsPrice = selectedAddonItems.Sum(a => a.Addon.AdditionalPrice * a.Quantity);
            // No variation adds zero.
            var variationAdjustment = selection.Variation?.PriceAdjustment ?? 0m;

            // UnitPrice is per unit: base 30.00 + variation 5.00 + addons 7.50 = 42.50, with
            // Quantity kept separate. Every line is marked takeaway with packaging already
            // answered.
            items.Add(new CartItemDto
            {
                ProductId = selection.ProductId,
                ProductName = selection.ProductName,
                ProductSku = selection.ProductSku,
                ProductType = selection.ProductType,
                BasePrice = selection.ProductBasePrice,
                VariationPriceAdjustment = variationAdjustment,
                UnitPrice = selection.ProductBasePrice + variationAdjustment + addonsPrice,
                AddonsPrice = addonsPrice,
                VariationId = selection.Variation?.VariationId,
                // Descrição da variação = valor ("Tradicional"); sem variação, usa a variação base do produto.
                VariationText = selection.Variation != null ? selection.Variation.VariationValue
                                : product.GetProductDetails()?.BaseVariationName,
                SelectedAddons = selectedAddonItems,
                SelectedPackagingIds = selection.SelectedPackagingIds ?? new List<Guid>(),
                IsTakeaway = true,
                PackagingAnswered = true,
                Quantity = selection.Quantity
            });
        }

        // An empty missing list means every order item became a cart line.
        return (items, missing);
    }
}
