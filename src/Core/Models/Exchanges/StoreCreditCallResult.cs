namespace Brilalin.LordaZo.Core.Models.Exchanges;

/// <summary>
/// Resultado de um chamada de API do store credit. Distingue &quot;offline&quot; de
/// &quot;erro real&quot; para o caller decidir o que mostrar:
/// - <see cref="IsOffline"/> = true: sem internet, chamada nao tentada de fato.
///   O caller em geral so toca estes valores via cache.
/// - <see cref="Error"/> != null: o servidor recusou (validacao, regra de negocio, etc).
///   Mensagem ja em portugues, pronta pra mostrar.
/// - <see cref="Value"/> != null: sucesso, dado pronto pra usar.
/// </summary>
public sealed record StoreCreditCallResult<T>(T? Value, string? Error, bool IsOffline)
{
    /// <summary>
    /// Success needs both a value and no error, so a result carrying a value alongside an error
    /// message still counts as a failure.
    /// </summary>
    public bool Succeeded => Value != null && Error == null;
}
