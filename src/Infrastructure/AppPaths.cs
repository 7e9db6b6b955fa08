using System;
using System.IO;
using Brilalin.LordaZo.Brand;

namespace Brilalin.LordaZo.Infrastructure
{
    /// <summary>
    /// Localização dos dados do PDV no AppData do usuário, independente do
    /// diretório onde o executável está instalado. Cada variante usa sua
    /// própria pasta (BrandInfo.DataFolderName).
    ///
    /// INVARIANTE: toda a localização de dados passa aqui.
    /// Nunca construa caminhos de dados do PDV fora destes membros.
    /// </summary>
    public static class AppPaths
    {
        // Pasta de dados da variante atual.
        public static string DataFolderName => BrandInfo.Current.DataFolderName;

        /// <summary>
        /// Roaming data (database, tokens, preferences) goes under the variant's own folder, so
        /// production and development installs never share state.
        /// </summary>
        public static string RoamingRoot => RoamingRootFor(BrandInfo.Current);

        /// <summary>
        /// Logs go to the machine-local AppData and do not roam with the profile.
        /// </summary>
        public static string LocalRoot => LocalRootFor(BrandInfo.Current);

        /// <summary>
        /// Takes an explicit identity so the paths of other variants can be resolved, not only the
        /// current one.
        /// </summary>
        internal static string RoamingRootFor(BrandInfo identity)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), identity.DataFolderName);

        internal static string LocalRootFor(BrandInfo identity)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), identity.DataFolderName);

        /// <summary>
        /// Renaming any of these files orphans data already saved under the old name.
        /// </summary>
        public static string DatabaseFile => Path.Combine(RoamingRoot, "cylatix.db");

        public static string TokensFile => Path.Combine(RoamingRoot, "tokens.dat");

        public static string TerminalFile => Path.Combine(RoamingRoot, "terminal.dat");

        public static string CashRegisterFile => Path.Combine(RoamingRoot, "cashregister.dat");

        public static string PrinterSettingsFile => Path.Combine(RoamingRoot, "printer.dat");

        public static string ImagePreferencesFile => Path.Combine(RoamingRoot, "imageprefs.dat");

        public static string SalesFlowPreferencesFile => Path.Combine(RoamingRoot, "salesflowprefs.dat");

        public static string ScannerPreferencesFile => Path.Combine(RoamingRoot, "scanner.dat");

        public static string PrinterCharsetFile => Path.Combine(RoamingRoot, "printercharset.dat");

        public static string DeliverySoundPreferenceFile => Path.Combine(RoamingRoot, "delivery-sound.dat");

        public static string CashFloatFile => Path.Combine(RoamingRoot, "cashfloat.json");

        public static string TabStateFile => Path.Combine(RoamingRoot, "tabs.json");

        public static string ImageCacheDirectory => Path.Combine(RoamingRoot, "Images");

        public static string ImageCacheVersionFile => Path.Combine(RoamingRoot, "imagecache.version");

        public static string UpdateLogFile => Path.Combine(LocalRoot, "update.log");

        public static string StartupLogFile => Path.Combine(LocalRoot, "startup.log");
    }
}
