namespace Brilalin.LordaZo.Brand
{
    /// <summary>
    /// Textos derivados da identidade ativa para telas/título/mensagens.
    /// </summary>
    public static class BrandText
    {
        public static string DisplayName => BrandInfo.Current.DisplayName;

        /// <summary>
        /// Reads BrandInfo.Current on every call, so titles always follow the compiled-in variant.
        /// </summary>
        public static string MainWindowTitle => $"{BrandInfo.Current.DisplayName} - Sistema de Ponto de Venda";

        public static string LoginWindowTitle => $"{BrandInfo.Current.DisplayName} - Login";

        public static string Tagline => BrandInfo.Current.Tagline;

        /// <summary>
        /// Aviso de que a impressora é configurada no WebAdmin da variante ativa.
        /// </summary>
        public static string PrinterConfigurationNote =>
            $"A configuração da impressora é feita pelo WebAdmin ({BrandInfo.Current.WebAdminHost}), " +
            "na seção Terminais PDV. Após alterar, faça logout e login novamente para carregar a " +
            "nova configuração.";
    }
}
