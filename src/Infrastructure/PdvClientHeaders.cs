using System.Reflection;
using Brilalin.LordaZo.Core.Auth;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// X-Pdv-Client: a variante e a versão deste PDV ("ResolvePDV-desktop/1.2.3"), que o backend
/// compara com a versão mínima do desktop.
/// </summary>
internal static class PdvClientHeader
{
    public static string Value { get; } = $"{BrandInfo.Current.InstallKey}-desktop/{AppVersion()}";

    private static string AppVersion()
    {
        var version = (Assembly.GetEntryAssembly() ?? typeof(PdvClientHeader).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }
}

/// <summary>
/// X-Pdv-Capabilities: os módulos que este PDV sabe operar, separados por vírgula.
/// </summary>
internal static class PdvCapabilitiesHeader
{
    public static string Value { get; } = string.Join(",",
        ModuleKeys.Delivery, ModuleKeys.Variants, ModuleKeys.TableOrdering, ModuleKeys.KitchenDisplay);
}
