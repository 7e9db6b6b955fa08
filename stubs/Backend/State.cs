using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Models.Kitchen;
using Brilalin.LordaZo.Core.Models.PosTerminal;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Models.TableOrdering;
using Konscious.Security.Cryptography;
using static Brilalin.LordaZo.Core.Models.Kitchen.KitchenTicketStatuses;

namespace Backend;

public sealed class User
{
    public Guid Id;
    public string Email = "", Password = "", FirstName = "", LastName = "", Phc = "";
    public List<string> Roles = [];
    public int CredentialVersion = 1;
    public DateTime UpdatedAt;
    public string Name => $"{FirstName} {LastName}".Trim();
    public bool IsLeader => Roles.Any(r => r is "LEADER" or "MANAGER" or "ADMIN" or "SYSTEM");
}

public sealed class StoreRecord : StoreUpdateDto
{
    public Guid OrganizationId { get; set; }
    public List<string> EnabledModules { get; set; } = [];
    public string LeaderPin { get; set; } = "";
}

public sealed class Terminal
{
    public Guid Id;
    public string Name = "", MachineIdentifier = "";
    public DateTime CreatedAt;
    public DateTime? DeactivatedAt;
    public PrinterConfigResponse? PrinterConfig;
}

public sealed class Register
{
    public Guid Id, OwnerId;
    public Guid? TerminalId, ClosedBy, CloseId;
    public DateTime OpenedAt;
    public DateTime? ClosedAt;
    public decimal Initial;
    public string? ClosedByAuthority;
    public readonly Dictionary<Guid, DateTime> Attached = [];
    public readonly List<CashMovementResponse> Movements = [];
    public CloseCashRegisterResponse? Report;
    public bool IsOpen => ClosedAt is null;
    public List<Guid> ActiveTerminals => IsOpen ? [.. (TerminalId is { } t ? [t] : Array.Empty<Guid>()).Concat(Attached.Keys).Distinct()] : [];
}

public sealed class Sale
{
    public Guid Id, RegisterId, CashierId;
    public Guid? TerminalId;
    public int Number;
    public DateTime CreatedAt;
    public DateTime? CancelledAt;
    public string? CancelReason;
    public List<OrderItemData> Items = [];
    public List<PaymentData> Payments = [];
    public decimal DeliveryFee;
    public bool Cancelled => CancelledAt is not null;
    public decimal Total => Items.Sum(State.LineTotal) + DeliveryFee;
}

public sealed class Credit
{
    public string Code = "";
    public decimal Balance, Issued;
    public DateTime? ExpiresAt;
    public Guid? SourceOrderId;
}

public sealed record Hold(Guid Id, string Code, Guid OrderId, decimal Amount) { public string Status { get; set; } = "Active"; }

public sealed record FeedEntry(Guid DeliveryOrderId, Guid SaleId, Guid? TerminalId) { public Guid? AckedBy { get; set; } }

public sealed record SeedAddon(Guid AddonId, int Quantity);
public sealed record SeedItem(Guid ProductId, int Quantity, Guid? VariationId, List<SeedAddon>? Addons, string? Note);
public sealed class SeedDelivery : DeliveryOrderDto { public int MinutesAgo { get; set; } public List<SeedItem> Lines { get; set; } = []; }
public sealed record SeedTableOrder(Guid OrderId, int MinutesAgo, string? Note, List<SeedItem> Items);
public sealed record SeedTab(Guid TabId, int TableNumber, Guid PosTerminalId, List<SeedTableOrder> Orders);

public sealed record Seed(StoreRecord Store, List<User> Users, List<Terminal> Terminals, List<CategoryUpdateDto> Categories,
    List<ProductDetailDto> Products, List<PaymentMethodUpdateDto> PaymentMethods, List<Credit> StoreCredits,
    List<SeedDelivery> DeliveryOrders, List<SeedTab> TableTabs);

public sealed class State
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };
    public const int AccessSeconds = 3600;

    public StoreRecord Store = new();
    public Dictionary<Guid, User> Users = [];
    public Dictionary<Guid, Terminal> Terminals = [];
    public List<CategoryUpdateDto> Categories = [];
    public Dictionary<Guid, ProductDetailDto> Products = [];
    public List<PaymentMethodUpdateDto> PaymentMethods = [];
    public readonly Dictionary<Guid, Register> Registers = [];
    public readonly Dictionary<Guid, Sale> Sales = [];
    public readonly List<FiscalDocumentUpdateDto> Fiscal = [];
    public readonly HashSet<string> EventIds = [];
    public readonly Dictionary<string, Credit> Credits = [];
    public readonly Dictionary<Guid, Hold> Holds = [];
    public readonly Dictionary<Guid, DateTime?> AddonPauses = [];
    public DeliverySessionDto? Session;
    public readonly Dictionary<Guid, DeliveryOrderDto> Deliveries = [];
    public readonly Dictionary<Guid, FeedEntry> Feed = [];
    public readonly Dictionary<Guid, TableTabDto> Tabs = [];
    public readonly Dictionary<Guid, KitchenTicketDto> Tickets = [];
    public readonly HashSet<Guid> Dismissed = [];
    public readonly Dictionary<string, Guid> RefreshTokens = [];
    public readonly HashSet<string> RevokedTokens = [];
    readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    int _saleNumber, _nfNumber;

    public static State Load(string path)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json)!;
        var now = DateTime.UtcNow;
        var s = new State { Store = seed.Store, Categories = seed.Categories, PaymentMethods = seed.PaymentMethods };
        s.Store.UpdatedAt = now;
        // The PIN goes to the terminals as a PBKDF2-SHA256 hash ("iterations:hash" and the salt,
        // base64), the form LeaderPin.Verify checks offline.
        var pinSalt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        s.Store.LeaderPinSalt = Convert.ToBase64String(pinSalt);
        s.Store.LeaderPinHash = "100000:" + Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            s.Store.LeaderPin, pinSalt, 100000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));
        foreach (var u in seed.Users)
        {
            (u.UpdatedAt, u.Phc) = (now, Phc(u.Password, u.Id, u.CredentialVersion));
            s.Users[u.Id] = u;
        }
        foreach (var t in seed.Terminals) (t.CreatedAt, s.Terminals[t.Id]) = (now, t);
        s.Categories.ForEach(c => (c.StoreId, c.UpdatedAt) = (s.Store.StoreId, now));
        s.PaymentMethods.ForEach(m => (m.StoreId, m.UpdatedAt) = (s.Store.StoreId, now));
        foreach (var p in seed.Products)
        {
            (p.StoreId, p.CreatedAt, p.UpdatedAt) = (s.Store.StoreId, now, now);
            p.Categories.ForEach(c => c.CategoryName = s.Categories.FirstOrDefault(x => x.CategoryId == c.CategoryId)?.Name ?? c.CategoryName);
            p.ProductAddons.ForEach(a => s.AddonPauses.TryAdd(a.AddonProductId, null));
            s.Products[p.Id] = p;
        }
        seed.StoreCredits.ForEach(c => (c.Issued, s.Credits[c.Code]) = (c.Issued == 0 ? c.Balance : c.Issued, c));
        seed.DeliveryOrders.ForEach(d => s.AddDelivery(d, now));
        seed.TableTabs.ForEach(t => s.AddTab(t, now));
        return s;
    }

    // ---------- credentials and tokens ----------

    /// <summary>Argon2id PHC string; the salt comes from the user id so the credential survives a restart.</summary>
    public static string Phc(string password, Guid userId, int version)
    {
        var salt = SHA256.HashData(Encoding.UTF8.GetBytes($"salt:{userId}:{version}"))[..16];
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(password)) { Salt = salt, Iterations = 2, MemorySize = 19456, DegreeOfParallelism = 1 };
        return $"$argon2id$v=19$m=19456,t=2,p=1${B64(salt)}${B64(argon.GetBytes(32))}";
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=');
    static string B64Url(byte[] b) => B64(b).Replace('+', '-').Replace('/', '_');

    static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    byte[] Sign(string data) => HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(data));

    /// <summary>JWT (HS256) whose claims carry the user id (sub, nameid) and the role names (role).</summary>
    public string IssueAccessToken(User u)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var head = B64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var body = B64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["sub"] = u.Id, ["nameid"] = u.Id, ["email"] = u.Email, ["role"] = u.Roles.Count == 1 ? u.Roles[0] : u.Roles,
            ["jti"] = Guid.NewGuid().ToString("N"), ["iat"] = now, ["exp"] = now + AccessSeconds
        }));
        return $"{head}.{body}.{B64Url(Sign($"{head}.{body}"))}";
    }

    public User? ReadAccessToken(string token, out string? jti)
    {
        jti = null;
        var parts = token.Split('.');
        try
        {
            if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(Sign($"{parts[0]}.{parts[1]}"), FromB64Url(parts[2]))) return null;
            var claims = JsonDocument.Parse(FromB64Url(parts[1])).RootElement;
            jti = claims.GetProperty("jti").GetString()!;
            return claims.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || RevokedTokens.Contains(jti)
                ? null : Users.GetValueOrDefault(claims.GetProperty("sub").GetGuid());
        }
        catch (FormatException) { return null; }
    }

    public string IssueRefreshToken(User u)
    {
        var token = B64Url(RandomNumberGenerator.GetBytes(32));
        RefreshTokens[token] = u.Id;
        return token;
    }

    // ---------- catalogue and prices ----------

    /// <summary>The menu selection of a seeded line, priced from the catalogue.</summary>
    TableItemSelectionDto Select(SeedItem item)
    {
        var p = Products[item.ProductId];
        var v = p.RecipeVariations.FirstOrDefault(x => x.Id == item.VariationId);
        return new TableItemSelectionDto
        {
            ProductId = p.Id, ProductName = p.Name, ProductSku = p.Sku, ProductBasePrice = p.Price, ProductType = p.ProductType, Quantity = item.Quantity,
            Variation = v is null ? null : new() { VariationId = v.Id, VariationType = v.VariationType, VariationValue = v.VariationValue, PriceAdjustment = v.PriceAdjustment },
            Addons = (item.Addons ?? []).Select(a => (Seed: a, Addon: p.ProductAddons.First(x => x.AddonProductId == a.AddonId))).Select(x => new MenuAddonSelectionDto
            {
                AddonId = x.Addon.AddonProductId, Name = x.Addon.AddonProductName, EffectivePrice = x.Addon.AdditionalPrice,
                InclusionType = x.Addon.InclusionType ?? "Optional", Quantity = x.Seed.Quantity
            }).ToList()
        };
    }

    static decimal UnitPrice(MenuItemSelectionDto s) =>
        s.ProductBasePrice + (s.Variation?.PriceAdjustment ?? 0m) + (s.Addons ?? []).Sum(a => a.EffectivePrice * a.Quantity);

    static string Summary(MenuItemSelectionDto s) =>
        string.Join(" · ", new[] { s.Variation?.VariationValue }.Concat((s.Addons ?? []).Select(a => a.Quantity > 1 ? $"{a.Quantity}x {a.Name}" : a.Name))
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    public static List<string> Lines(string? summary) => string.IsNullOrWhiteSpace(summary) ? [] : [.. summary.Split(" · ")];

    public static decimal LineTotal(OrderItemData i) =>
        (i.ProductBasePrice + (i.Variation?.PriceAdjustment ?? 0m) + (i.Addons ?? []).Sum(a => a.EffectivePrice * a.Quantity)
         + (i.ComboComponents ?? []).Sum(c => (c.Variation?.PriceAdjustment ?? 0m) + (c.Addons ?? []).Sum(a => a.EffectivePrice * a.Quantity))) * i.Quantity;

    // ---------- orders that arrive as customers' orders would ----------

    void AddDelivery(SeedDelivery d, DateTime now)
    {
        var order = JsonSerializer.Deserialize<DeliveryOrderDto>(JsonSerializer.Serialize<DeliveryOrderDto>(d, Json), Json)!;
        (order.StoreId, order.CreatedAt, order.QueueNumber, order.Status) = (Store.StoreId, now.AddMinutes(-d.MinutesAgo), Deliveries.Count + 1, DeliveryOrderStatuses.Received);
        order.Items = d.Lines.Select(l =>
        {
            var sel = Select(l);
            return new CustomerOrderItemDto
            {
                CustomerOrderItemId = Guid.NewGuid(), ProductId = sel.ProductId, ProductName = sel.ProductName, Quantity = sel.Quantity,
                UnitPrice = UnitPrice(sel), LineTotal = UnitPrice(sel) * sel.Quantity, SelectionJson = JsonSerializer.Serialize<MenuItemSelectionDto>(sel),
                SelectionSummary = Summary(sel), Observations = l.Note
            };
        }).ToList();
        order.ItemsTotal = order.Items.Sum(i => i.LineTotal);
        order.GrandTotal = order.ItemsTotal + order.DeliveryFee - order.ChannelSponsoredDiscount - order.StoreSponsoredDiscount;
        foreach (var pay in order.Payments)
        {
            if (pay.Amount == 0) pay.Amount = order.GrandTotal;
            pay.ChangeAmount = (pay.ChangeFor ?? pay.Amount) - pay.Amount;
        }
        Deliveries[order.DeliveryOrderId] = order;
    }

    void AddTab(SeedTab t, DateTime now)
    {
        var tab = new TableTabDto
        {
            TabId = t.TabId, StoreId = Store.StoreId, TableNumber = t.TableNumber, PosTerminalId = t.PosTerminalId, Status = "Open",
            OpenedAt = now.AddMinutes(-t.Orders.Max(o => o.MinutesAgo) - 5)
        };
        foreach (var o in t.Orders)
        {
            var order = new TableOrderDto
            {
                OrderId = o.OrderId, TabId = t.TabId, TableNumber = t.TableNumber, PosTerminalId = t.PosTerminalId, Status = TableOrderDto.StatusSent,
                Note = o.Note, CreatedAt = now.AddMinutes(-o.MinutesAgo),
                Items = o.Items.Select(i => (Sel: Select(i), i.Note)).Select(x => new TableOrderItemDto
                {
                    ProductId = x.Sel.ProductId, ProductName = x.Sel.ProductName, Quantity = x.Sel.Quantity, UnitPrice = UnitPrice(x.Sel),
                    LineTotal = UnitPrice(x.Sel) * x.Sel.Quantity, SelectionJson = JsonSerializer.Serialize(x.Sel), Summary = Summary(x.Sel), Note = x.Note
                }).ToList()
            };
            order.ItemsTotal = order.Items.Sum(i => i.LineTotal);
            tab.Orders.Add(order);
            AddTicket(KitchenTicketSources.Table, order.OrderId, ShortId(order.OrderId), $"Mesa {t.TableNumber}", KitchenTicketServiceModes.DineIn, null,
                order.Note, order.CreatedAt, order.Items.Select(i => new KitchenTicketItemDto { Name = i.ProductName, Quantity = i.Quantity, Note = i.Note, Details = Lines(i.Summary) }));
        }
        RefreshTab(tab);
        Tabs[tab.TabId] = tab;
    }

    public static string ShortId(Guid id) => id.ToString("N")[..8].ToUpperInvariant();

    // ---------- kitchen ----------

    public KitchenTicketDto AddTicket(string source, Guid sourceId, string number, string origin, string mode, string? customer, string? note,
        DateTime receivedAt, IEnumerable<KitchenTicketItemDto> items)
    {
        if (Tickets.Values.FirstOrDefault(t => t.Source == source && t.SourceId == sourceId) is { } existing) return existing;
        var ticket = new KitchenTicketDto
        {
            TicketId = Guid.NewGuid(), Source = source, SourceId = sourceId, Number = number, Origin = origin, ServiceMode = mode, CustomerName = customer,
            Note = note, ReceivedAt = receivedAt, UpdatedAt = DateTime.UtcNow, Status = Pending, Items = [.. items]
        };
        return Tickets[ticket.TicketId] = ticket;
    }

    /// <summary>The ticket of a sale, table order or delivery order follows it; a cancelled one stays, a delivered one only gets cancelled.</summary>
    public void FollowTicket(Guid sourceId, string status)
    {
        foreach (var t in Tickets.Values.Where(t => t.SourceId == sourceId && t.Status != Cancelled && (t.Status != Delivered || status == Cancelled)))
            SetTicketStatus(t, status);
    }

    public static void SetTicketStatus(KitchenTicketDto t, string status)
    {
        var now = DateTime.UtcNow;
        (t.Status, t.UpdatedAt) = (status, now);
        if (status == Pending) t.StartedAt = null;
        if (status == Preparing) t.StartedAt ??= now;
        if (status is Pending or Preparing) t.ReadyAt = null;
        if (status == Ready) t.ReadyAt = now;
        if (status != Cancelled) t.DeliveredAt = status == Delivered ? now : null;
        else t.CancelledAt = now;
    }

    // ---------- sales and the NFC-e ----------

    public Sale RecordSale(Guid id, Guid registerId, Guid? terminalId, Guid cashierId, DateTime at, List<OrderItemData> items, List<PaymentData> payments,
        decimal deliveryFee, bool emitFiscal)
    {
        var sale = Sales[id] = new Sale
        {
            Id = id, RegisterId = registerId, TerminalId = terminalId, CashierId = cashierId, Number = ++_saleNumber, CreatedAt = at,
            Items = items, Payments = payments, DeliveryFee = deliveryFee
        };
        if (Store.IsFiscalActive && (emitFiscal || Store.FiscalEmissionMode is null or 1)) Fiscal.Add(Authorize(sale));
        return sale;
    }

    /// <summary>Stands in for the tax authority: the NFC-e numbered in series 1, with its 44-digit access key, authorized.</summary>
    FiscalDocumentUpdateDto Authorize(Sale sale)
    {
        var now = DateTime.UtcNow;
        var number = ++_nfNumber;
        var uf = Store.FiscalUF switch { "RJ" => "33", "MG" => "31", "PR" => "41", "RS" => "43", "SC" => "42", _ => "35" };
        var cnpj = new string((Store.Cnpj ?? "").Where(char.IsDigit).ToArray()).PadLeft(14, '0');
        var key = $"{uf}{now:yyMM}{cnpj}65001{number:D9}1{BitConverter.ToUInt32(sale.Id.ToByteArray()) % 100_000_000:D8}";
        key += Mod11(key);
        return new FiscalDocumentUpdateDto
        {
            FiscalDocumentId = Guid.NewGuid(), OrderId = sale.Id, Status = "Authorized", EmissionType = "NFCe", Number = number, Series = 1,
            AccessKey = key, ProtocolNumber = $"1{uf}{now:yyMMddHHmmss}", AuthorizedAt = now, UpdatedAt = now,
            QrCodeContent = $"https://nfce.sefaz.example/qrcode?p={key}|2|1|1|{Convert.ToHexStringLower(SHA1.HashData(Encoding.ASCII.GetBytes(key)))}",
            ConsultationUrl = "https://nfce.sefaz.example/consulta"
        };
    }

    static int Mod11(string digits)
    {
        var sum = digits.Reverse().Select((c, i) => (c - '0') * (i % 8 + 2)).Sum();
        return sum % 11 < 2 ? 0 : 11 - sum % 11;
    }

    public void CancelSale(Sale sale, string reason, DateTime at)
    {
        if (sale.Cancelled) return;
        (sale.CancelledAt, sale.CancelReason) = (at, reason);
        foreach (var f in Fiscal.Where(f => f.OrderId == sale.Id && f.Status == "Authorized"))
            (f.Status, f.CancelledAt, f.UpdatedAt) = ("Cancelled", DateTime.UtcNow, DateTime.UtcNow);
        foreach (var p in sale.Payments.Where(p => p.StoreCredit is not null))
            if (Holds.GetValueOrDefault(p.StoreCredit!.HoldId) is { Status: "Used" } h)
            {
                Credits[h.Code].Balance += h.Amount;
                h.Status = "Refunded";
            }
        FollowTicket(sale.Id, Cancelled);
    }

    // ---------- table tabs ----------

    public static void RefreshTab(TableTabDto tab)
    {
        tab.ItemsTotal = tab.Orders.Where(o => o.IsSent).Sum(o => o.ItemsTotal);
        tab.LastOrderAt = tab.Orders.Max(o => (DateTime?)o.CreatedAt);
    }

    /// <summary>Bills the listed orders of a tab under one sale; an order already billed by that sale counts again.</summary>
    public (BillTableTabResultDto? Result, string? Error) Bill(Guid tabId, Guid saleId, IReadOnlyCollection<Guid> orderIds)
    {
        if (!Tabs.TryGetValue(tabId, out var tab)) return (null, "Mesa não encontrada.");
        if (tab.Status == "Cancelled") return (null, "A conta desta mesa foi cancelada.");
        foreach (var id in orderIds)
        {
            var order = tab.Orders.FirstOrDefault(o => o.OrderId == id);
            if (order is null) return (null, $"O pedido {ShortId(id)} não é desta mesa.");
            if (!order.IsSent && order.SaleOrderId != saleId)
                return (null, $"O pedido {ShortId(id)} já está {(order.Status == TableOrderDto.StatusBilled ? "cobrado" : "cancelado")}.");
        }
        foreach (var order in tab.Orders.Where(o => orderIds.Contains(o.OrderId)))
            (order.Status, order.SaleOrderId) = (TableOrderDto.StatusBilled, saleId);
        var remaining = tab.Orders.Count(o => o.IsSent);
        if (remaining == 0) tab.Status = "Closed";
        RefreshTab(tab);
        return (new BillTableTabResultDto { TabId = tab.TabId, Status = tab.Status, BilledOrderCount = orderIds.Count, RemainingOrderCount = remaining }, null);
    }

    /// <summary>An open tab belongs to the register open on its terminal.</summary>
    public void AssignTabs()
    {
        foreach (var tab in Tabs.Values.Where(t => t.Status == "Open" && Registers.GetValueOrDefault(t.CashRegisterId) is not { IsOpen: true }))
            tab.CashRegisterId = OpenRegisterOf(tab.PosTerminalId)?.Id ?? Guid.Empty;
    }

    // ---------- cash registers ----------

    static readonly string[] CountedMethods = ["Cash", "DebitCard", "Pix", "CreditCard", "VoucherFood", "VoucherMeal", "Other"];

    /// <summary>Expected amounts from the recorded sales and movements, against the counted ones.</summary>
    public CloseCashRegisterResponse Totals(Register r, IReadOnlyDictionary<string, decimal>? counted, decimal? closingFloat, bool offline = false)
    {
        var paid = Sales.Values.Where(s => s.RegisterId == r.Id && !s.Cancelled).SelectMany(s => s.Payments)
            .GroupBy(p => p.Method, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(p => p.Amount), StringComparer.OrdinalIgnoreCase);
        var live = r.Movements.Where(m => m.VoidedAt is null).ToList();
        var floatExpected = r.Initial + live.Sum(m => m.Type == nameof(CashMovementType.Supply) ? m.Amount : -m.Amount);
        var entries = CountedMethods.Where(m => m == "Cash" || paid.ContainsKey(m) || counted?.ContainsKey(m) == true).Select(m =>
        {
            var expected = paid.GetValueOrDefault(m) + (m == "Cash" ? floatExpected : 0m);
            var actual = counted?.GetValueOrDefault(m) ?? 0m;
            return new PaymentMethodClosingEntry(m, expected, actual, actual - expected, "BRL");
        }).ToList();
        return new CloseCashRegisterResponse(r.Id, r.OwnerId, Users.GetValueOrDefault(r.OwnerId)?.Name ?? "", r.OpenedAt, r.ClosedAt ?? DateTime.UtcNow,
            entries, offline, r.Initial, [.. r.Movements], floatExpected, closingFloat, closingFloat - floatExpected);
    }

    public void Close(Register r, Guid by, string authority, Guid? closeId, IReadOnlyDictionary<string, decimal> counted, decimal? closingFloat, DateTime at)
    {
        (r.ClosedAt, r.ClosedBy, r.ClosedByAuthority, r.CloseId) = (at, by, authority, closeId);
        r.Report = Totals(r, counted, closingFloat, authority == "Offline");
    }

    public ActiveCashRegisterDto Snapshot(Register r) => new()
    {
        Id = r.Id, StoreId = Store.StoreId, PosTerminalId = r.TerminalId ?? Guid.Empty, Status = r.IsOpen ? "Open" : "Closed", OpenedAt = r.OpenedAt,
        ClosedAt = r.ClosedAt, ClosedByUserId = r.ClosedBy, IsAdminOverride = r.ClosedByAuthority == "Leader", ActiveTerminalIds = r.ActiveTerminals
    };

    public Register? OpenRegisterOf(Guid? terminalId) => Registers.Values.FirstOrDefault(r => r.ActiveTerminals.Contains(terminalId ?? Guid.Empty));
}
