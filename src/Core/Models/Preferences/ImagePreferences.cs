namespace Brilalin.LordaZo.Core.Models.Preferences;

/// <summary>Preferências locais sobre exibição de imagens de produtos.</summary>
public class ImagePreferences
{
    /// <summary>
    /// Quando ativado, os ícones de produtos/categorias não são baixados nem exibidos. Útil para
    /// máquinas velhas (notebooks de 8 GB) onde as imagens deixam a tela pesada e travam o PDV.
    /// Afeta apenas esta máquina; não muda nada no servidor.
    /// </summary>
    public bool DisableImages { get; set; } = false;
}
