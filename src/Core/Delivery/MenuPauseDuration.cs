namespace Brilalin.LordaZo.Core.Delivery;

/// <summary>Projeção do enum <c>MenuPauseDuration</c> da API: por quanto tempo pausar o cardápio de delivery do totem.</summary>
public enum MenuPauseDuration
{
    /// <summary>Até o fim do dia operacional da loja (corte na virada do dia operacional configurado em Configurações).</summary>
    Today = 0,
    /// <summary>Indefinido — até o operador chamar "Liberar cardápio".</summary>
    Indefinite = 1,
}
