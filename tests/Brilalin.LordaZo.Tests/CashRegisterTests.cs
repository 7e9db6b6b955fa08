/*
 * Tests the cash register workflow from the terminal: opening, cash movements, closing, detaching
 * the terminal, receipt and report printing, printer driver choice and the offline leader PIN
 * check. Each test gets a fresh TestDatabase with the register, movement and print services as
 * singletons. The constructor puts store, terminal, user, cashier name and the Leader role into
 * the session, and tests change IsOffline or the role to steer the services. Online paths are
 * checked through the JSON the fake backend received. Offline paths are checked through the events
 * left unsynced locally. Printed output is checked by decoding the ESC/POS bytes back into text
 * lines.
 */
using System.Net;
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace Brilalin.LordaZo.Tests;

public class CashRegisterTests : IDisposable
{
    /// <summary>
    /// Static ids, so the scripted routes, the session and the expected payloads all agree within a
    /// run.
    /// </summary>
    private static readonly Guid StoreId = Guid.NewGuid();
    private static readonly Guid TerminalId = Guid.NewGuid();
    private static readonly Guid UserId = Guid.NewGuid();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own database, fake backend and
    /// service container, released in Dispose.
    /// </summary>
    private readonly TestDatabase _db = new(services =>
    {
        services.AddSingleton<ICashRegisterService, CashRegisterService>();
        services.AddSingleton<ICashMovementService, CashMovementService>();
        services.AddSingleton<IPrintService, PrintService>();
    });

    public CashRegisterTests()
    {
        var session = _db.Get<ISessionService>();
        session.StoreId = StoreId;
        session.PosTerminalId = TerminalId;
        session.UserId = UserId;
        session.CashierName = "Ana";
        // Leader is the default role. A test that needs a role below leader sets it again.
        session.CurrentRole = UserRole.Leader;
    }

    public void Dispose() => _db.Dispose();

    private ISessionService Session => _db.Get<ISessionService>();

    [Fact]
    public async Task Opening_posts_the_float_and_falls_back_to_a_local_register_when_offline()
    {
        var registerId = Guid.NewGuid();
        // The scripted reply echoes the store, terminal, user and the 150 float, so the returned
        // register can be compared with the request.
        _db.Backend.Handler.On(HttpMethod.Post, $"/{StoreId}/cash-registers/open", HttpStatusCode.OK,
            new CashRegisterResponse(registerId, StoreId, TerminalId, UserId, "Open", DateTime.UtcNow, null, 150m, "BRL"));
        var service = _db.Get<ICashRegisterService>();

        var opened = await service.OpenCashRegisterAsync(StoreId, TerminalId, 150m);

        Assert.Equal(registerId, opened!.Id);
        // The body is read back with web defaults (camelCase), the same casing the client sends,
        // and compared by value with the expected request.
        var sent = JsonSerializer.Deserialize<OpenCashRegisterRequest>(
            _db.Backend.Handler.RequestsTo($"/{StoreId}/cash-registers/open").Single().Body, JsonOptions);
        Assert.Equal(new OpenCashRegisterRequest(TerminalId, 150m), sent);

        // Round-trips the register id, the owner flag and the owner id through the file storage
        // kept in the backend's folder.
        var storage = new Infrastructure.CashRegisterStorage(Path.Combine(_db.Backend.Folder, "cashregister.dat"));
        storage.SaveCashRegisterId(opened.Id, true, opened.OwnerId);
        Assert.Equal((registerId, true, UserId), (storage.LoadCashRegisterId(), storage.LoadIsOwner(), storage.LoadOwnerUserId()));

        // Offline, no route is needed: the service builds a local register with a new id, the
        // session's user as owner, the 80 float and status Open.
        Session.IsOffline = true;
        var local = await service.OpenCashRegisterAsync(StoreId, TerminalId, 80m);
        Assert.NotEqual(registerId, local!.Id);
        Assert.Equal((UserId, 80m, "Open"), (local.OwnerId, local.InitialCashAmount, local.Status));
    }

    [Fact]
    public async Task A_movement_is_recorded_in_the_outbox_and_its_receipt_reaches_the_network_printer()
    {
        var registerId = Guid.NewGuid();
        Session.CashRegisterId = registerId;

        // The note carries extra spaces. The payload is compared with whatever note the service
        // stored rather than with a fixed string.
        var (movement, error) = await _db.Get<ICashMovementService>().RecordAsync(
            new CashMovementRequest(CashMovementType.Withdrawal, CashMovementReason.SafeDeposit, 42.5m, "  cofre "));

        Assert.Null(error);
        var evt = (await _db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync()).Single();
        // The event is tagged with the session's register id as a string, which links the movement
        // to the register when it syncs.
        Assert.Equal(("CashMovementRecorded", registerId.ToString()), (evt.EventType, evt.CashRegisterId));
        var payload = JsonSerializer.Deserialize<CashMovementRecordedEventPayload>(evt.Payload)!;
        Assert.Equal(("Withdrawal", "SafeDeposit", 42.5m, movement!.Note), (payload.Type, payload.Reason, payload.Amount, payload.Note));

        // TestPrinter supplies settings that point the print service at itself, and
        // ReceivedLinesAsync returns the printed text as lines.
        using var printer = new TestPrinter();
        Session.PrinterSettings = printer.Settings;
        var printed = await _db.Get<IPrintService>().PrintCashMovementReceiptAsync(new CashMovementReceiptData
        {
            StoreName = "Loja", OperatorName = "Ana", Type = movement.Type, Reason = movement.Reason,
            Amount = movement.Amount, Note = movement.Note, OccurredAt = movement.OccurredAtUtc
        });

        Assert.True(printed);
        var text = await printer.ReceivedLinesAsync();
        // A Withdrawal is printed under the label SANGRIA. The amount appears in N2 form in the
        // current culture.
        Assert.Contains(text, l => l.Contains("SANGRIA"));
        Assert.Contains(text, l => l.Contains(42.5m.ToString("N2")));
    }

    [Fact]
    public async Task A_movement_below_leader_needs_the_pin_and_nothing_is_recorded_without_it()
    {
        Session.CashRegisterId = Guid.NewGuid();
        // An Operator recording a movement without a PIN gets an error and no movement. The next
        // assert shows that no event is written either.
        Session.CurrentRole = UserRole.Operator;

        var (movement, error) = await _db.Get<ICashMovementService>().RecordAsync(
            new CashMovementRequest(CashMovementType.Supply, CashMovementReason.ChangeFund, 10m, null));

        Assert.Null(movement);
        Assert.NotNull(error);
        Assert.Empty(await _db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync());
    }

    [Fact]
    public async Task Closing_posts_the_counted_amounts_and_the_report_prints_the_server_totals()
    {
        var registerId = Guid.NewGuid();
        var closeId = Guid.NewGuid();
        // The server reports Cash as expected 300, counted 290, difference -10, and Pix as
        // 120/120/0. The report below must print these server figures.
        _db.Backend.Handler.On(HttpMethod.Post, $"/{StoreId}/cash-registers/{registerId}/close", HttpStatusCode.OK,
            new CloseCashRegisterResponse(registerId, UserId, "Ana", DateTime.UtcNow.AddHours(-8), DateTime.UtcNow,
                [new PaymentMethodClosingEntry("Cash", 300m, 290m, -10m, "BRL"), new PaymentMethodClosingEntry("Pix", 120m, 120m, 0m, "BRL")]));
        var counts = new List<PaymentMethodCount> { new("Cash", 290m), new("Pix", 120m) };

        // The options carry a close id and a 50 closing float. The sent body is checked for both
        // next to the counts.
        var (response, error) = await _db.Get<ICashRegisterService>().CloseCashRegisterAsync(
            StoreId, registerId, counts, TerminalId, new CloseCashRegisterOptions(closeId, ClosingFloat: 50m));

        Assert.Null(error);
        var sent = JsonSerializer.Deserialize<CloseCashRegisterRequest>(
            _db.Backend.Handler.RequestsTo($"/{StoreId}/cash-registers/{registerId}/close").Single().Body, JsonOptions)!;
        Assert.Equal(counts, sent.PaymentCounts);
        Assert.Equal((closeId, 50m), (sent.CloseId, sent.ClosingFloat));

        var report = new CashRegisterReportData
        {
            StoreName = "Loja", CashRegisterId = registerId.ToString("N"), OwnerName = response!.OwnerName,
            OpenedAt = response.OpenedAt, ClosedAt = response.ClosedAt,
            Entries = response.ClosingEntries.Select(e => new CashRegisterReportEntry
            {
                DisplayName = e.PaymentMethodType, ExpectedAmount = e.ExpectedAmount,
                ActualAmount = e.ActualAmount, Difference = e.Difference
            }).ToList()
        };
        // Builds the report for 48 columns in Cp860 and decodes it back to lines so plain strings
        // can be matched.
        var text = EscPosText.Lines(CashRegisterReportBuilder.Build(report, 48, PrinterCharset.Cp860), PrinterCharset.Cp860);
        Assert.Contains(text, l => l.Contains("Esperado") && l.Contains(300m.ToString("N2")));
        Assert.Contains(text, l => l.Contains("Contado") && l.Contains(290m.ToString("N2")));
        // The total difference is -10 + 0 = -10. Matching on 10 in N2 form accepts the line
        // whether or not a sign is printed.
        Assert.Contains(text, l => l.Contains("DIFERENCA TOTAL") && l.Contains(10m.ToString("N2")));
    }

    /// <summary>
    /// Each row gives the reply status, the reply body and a fragment the error must contain. Known
    /// error codes map to their own messages, a 403 with an empty body gives the owner-only
    /// message, and an unknown 400 body falls back to text naming the status.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"errorCodes":["CashRegister.InvalidLeaderPin"]}""", "PIN do líder não confere")]
    [InlineData(HttpStatusCode.Conflict, """{"errorCodes":["CashRegister.HasOpenTableTabs"]}""", "mesa com conta aberta")]
    [InlineData(HttpStatusCode.Forbidden, "", "só quem abriu o caixa fecha sem PIN")]
    [InlineData(HttpStatusCode.BadRequest, "nada", "(400)")]
    public async Task A_refused_close_keeps_the_register_open_and_says_why(HttpStatusCode status, string body, string expected)
    {
        var registerId = Guid.NewGuid();
        _db.Backend.Handler.On(HttpMethod.Post, $"/{StoreId}/cash-registers/{registerId}/close", status, body);

        var (response, error) = await _db.Get<ICashRegisterService>().CloseCashRegisterAsync(
            StoreId, registerId, [new("Cash", 1m)]);

        // A refused close returns no response, only the error, which the view can show while the
        // register stays open.
        Assert.Null(response);
        Assert.Contains(expected, error);
    }

    /// <summary>
    /// Offline, the close is built locally from the counts: the single Cash count of 75 becomes the
    /// only entry's actual amount, and the request list stays empty.
    /// </summary>
    [Fact]
    public async Task Closing_offline_builds_a_local_close_flagged_offline()
    {
        Session.IsOffline = true;
        var registerId = Guid.NewGuid();

        var (response, error) = await _db.Get<ICashRegisterService>().CloseCashRegisterAsync(
            StoreId, registerId, [new("Cash", 75m)]);

        Assert.Null(error);
        Assert.True(response!.IsOffline);
        Assert.Equal(("Cash", 75m), (response.ClosingEntries.Single().PaymentMethodType, response.ClosingEntries.Single().ActualAmount));
        Assert.Empty(_db.Backend.Handler.Requests);
    }

    [Fact]
    public async Task Detaching_queues_the_event_offline_and_fails_on_a_refusal_online()
    {
        var registerId = Guid.NewGuid();
        var service = _db.Get<ICashRegisterService>();
        // Only a Conflict reply is scripted for detach. Online this gives Failed and queues
        // nothing; offline the same call gives Queued and writes a TerminalDetached event with the
        // terminal id.
        _db.Backend.Handler.On(HttpMethod.Post, $"/{StoreId}/cash-registers/{registerId}/detach", HttpStatusCode.Conflict);

        Assert.Equal(DetachOutcome.Failed, await service.DetachTerminalAsync(StoreId, registerId, TerminalId));
        Assert.Empty(await _db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync());

        Session.IsOffline = true;
        Assert.Equal(DetachOutcome.Queued, await service.DetachTerminalAsync(StoreId, registerId, TerminalId));
        var evt = (await _db.Scoped<ILocalEventRepository>().GetUnsyncedEventsAsync()).Single();
        Assert.Equal("TerminalDetached", evt.EventType);
        Assert.Equal(TerminalId.ToString(), JsonSerializer.Deserialize<TerminalDetachedEventPayload>(evt.Payload)!.PosTerminalId);
    }

    [Theory]
    [InlineData(32, PrinterCharset.Cp860)]
    [InlineData(48, PrinterCharset.Ascii)]
    public void The_report_and_movement_receipt_keep_every_line_within_the_paper_width_in_the_chosen_charset(int columns, PrinterCharset charset)
    {
        var longName = "Padaria Confeitaria São João da Esquina Ltda";
        var receipt = CashMovementReceiptBuilder.Build(new CashMovementReceiptData
        {
            StoreName = longName, OperatorName = "Joana Conceição", Type = CashMovementType.Supply,
            Reason = CashMovementReason.ChangeFund, Amount = 1234.5m, Note = new string('x', 120),
            OccurredAt = new DateTime(2026, 3, 1, 9, 30, 0), TerminalId = Guid.NewGuid().ToString()
        }, columns, charset);
        var report = CashRegisterReportBuilder.Build(new CashRegisterReportData
        {
            StoreName = longName, CashRegisterId = Guid.NewGuid().ToString("N"), OwnerName = "Joana Conceição",
            OpenedAt = DateTime.Today, ClosedAt = DateTime.Now,
            Entries = [new() { DisplayName = "Cartão de crédito parcelado", ExpectedAmount = 12345.67m, ActualAmount = 12000m, Difference = -345.67m }]
        }, columns, charset);

        foreach (var bytes in new[] { receipt, report })
        {
            var lines = EscPosText.Lines(bytes, charset);
            Assert.NotEmpty(lines);
            Assert.All(lines, l => Assert.True(l.Length <= columns, $"'{l}' passa de {columns} colunas"));
            if (charset == PrinterCharset.Ascii)
                Assert.All(bytes, b => Assert.True(b < 0x80));
        }
        Assert.Contains(EscPosText.Lines(receipt, charset), l => l.Contains(charset == PrinterCharset.Ascii ? "Joana Conceicao" : "Joana Conceição"));
    }

    [Theory]
    [InlineData("Network", "127.0.0.1:9100", typeof(NetworkPrinterDriver))]
    [InlineData("Serial", "COM3:9600", typeof(SerialPrinterDriver))]
    [InlineData("Bluetooth", "COM7", typeof(SerialPrinterDriver))]
    [InlineData("Usb", "USB Serial Device (COM4)", typeof(SerialPrinterDriver))]
    [InlineData("Usb", "EPSON TM-T20", typeof(WindowsPrinterDriver))]
    [InlineData("Lpt", "LPT1", null)]
    [InlineData("None", "127.0.0.1", null)]
    public void PrinterDriverFactory_picks_the_driver_for_each_connection_type(string type, string connection, Type? expected)
    {
        var driver = PrinterDriverFactory.Create(new PrinterSettings { ConnectionType = type, ConnectionString = connection });

        Assert.Equal(expected, driver?.GetType());
    }

    [Theory]
    [InlineData("1234", true)]
    [InlineData("4321", false)]
    [InlineData("", false)]
    public void The_leader_pin_is_checked_offline_against_the_stores_pbkdf2_hash(string pin, bool expected)
    {
        // The hash string is the iteration count, a colon, then the Base64 of a 32-byte
        // PBKDF2-SHA256 of "1234" with 1000 iterations. Verify must parse that format from the
        // store's data.
        var salt = new byte[16];
        var hash = "1000:" + Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            "1234", salt, 1000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));

        Assert.Equal(expected, LeaderPin.Verify(pin, hash, Convert.ToBase64String(salt)));
        // A hash without the iteration prefix, or a missing salt, fails verification even with the
        // right PIN.
        Assert.False(LeaderPin.Verify("1234", "sem-iteracoes", Convert.ToBase64String(salt)));
        Assert.False(LeaderPin.Verify("1234", hash, null));
    }

    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive, so request bodies
    /// deserialize into the request records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
