using Brilalin.LordaZo.Core.Data;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Brilalin.LordaZo.Tests.Support;

/// <summary>Stand-in for the WPF derivative generator: hands back what the test sets, null by default.</summary>
public sealed class FakeDerivativeGenerator : IImageDerivativeGenerator
{
    public Func<byte[], ImageDerivative?> Create { get; set; } = _ => null;
    public int Calls;

    public ImageDerivative? TryCreate(byte[] sourceBytes, int maxWidth) { Interlocked.Increment(ref Calls); return Create(sourceBytes); }
    public ImageDerivative? TryCreateFromFile(string sourcePath, int maxWidth) => TryCreate(File.ReadAllBytes(sourcePath), maxWidth);
}

/// <summary>
/// A temporary SQLite file migrated with the real migration, and the library's services joined as
/// App.xaml.cs joins them, over the <see cref="FakeBackend"/>. Everything is deleted on dispose.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public FakeBackend Backend { get; } = new();
    public string ConnectionString { get; }
    public ServiceProvider Services { get; }
    public IDbContextFactory<PosLocalDbContext> Factory => Services.GetRequiredService<IDbContextFactory<PosLocalDbContext>>();
    public FakeDerivativeGenerator Derivatives { get; } = new();
    public string ImageFolder => Path.Combine(Backend.Folder, "Images");

    public TestDatabase(Action<IServiceCollection>? configure = null)
    {
        ConnectionString = $"Data Source={Path.Combine(Backend.Folder, "pos.db")}";
        var services = new ServiceCollection();
        services.AddDbContextFactory<PosLocalDbContext>(o => o.UseSqlite(ConnectionString), ServiceLifetime.Singleton);
        services.AddScoped<PosLocalDbContext>(sp => sp.GetRequiredService<IDbContextFactory<PosLocalDbContext>>().CreateDbContext());
        services.AddScoped<ILocalEventRepository, LocalEventRepository>();
        services.AddScoped<IProductCacheRepository, ProductCacheRepository>();
        services.AddScoped<IPaymentMethodCacheRepository, PaymentMethodCacheRepository>();
        services.AddScoped<IFiscalDocumentCacheRepository, FiscalDocumentCacheRepository>();
        services.AddSingleton(Backend.Tokens);
        services.AddSingleton(Backend.Client);
        // Each test gets its own messenger instead of the app's shared WeakReferenceMessenger.Default.
        services.AddSingleton<IMessenger>(new WeakReferenceMessenger());
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<IProductService, ProductService>();
        services.AddSingleton<IEventPublisher, EventPublisher>();
        services.AddSingleton<IOrderService, OrderService>();
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<IStoreCreditService, StoreCreditService>();
        services.AddSingleton<IImageDerivativeGenerator>(Derivatives);
        // The cache folder sits in the temp folder, not under the user's AppData.
        services.AddSingleton<IImageCacheService>(sp => new ImageCacheService(
            sp.GetRequiredService<ApiClient>(), ImageFolder, sp.GetRequiredService<IImageDerivativeGenerator>()));
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();

        using var context = Factory.CreateDbContext();
        context.Database.Migrate();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A scoped service (repository) in a fresh scope, as the services take them.</summary>
    public T Scoped<T>() where T : notnull
    {
        var scope = Services.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    private readonly List<IServiceScope> _scopes = new();

    public void Dispose()
    {
        _scopes.ForEach(s => s.Dispose());
        Services.Dispose();
        SqliteConnection.ClearPool(new SqliteConnection(ConnectionString));
        Backend.Dispose();
    }
}
