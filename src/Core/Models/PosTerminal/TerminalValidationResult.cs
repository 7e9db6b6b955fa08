namespace Brilalin.LordaZo.Core.Models.PosTerminal;

/// <summary>
/// Representa o resultado de uma validação do terminal.
/// Permite distinguir entre "terminal inválido" e "erro ao consultar a API".
/// </summary>
public record TerminalValidationResult
{
    /// <summary>
    /// Indica se a chamada à API foi bem-sucedida.
    /// False significa erro de rede, timeout, HTTP 5xx, etc.
    /// </summary>
    public bool ApiCallSucceeded { get; init; }

    /// <summary>
    /// Dados recebidos da API quando a chamada foi bem-sucedida.
    /// Null se a chamada falhou ou se a API sinalizou inválido.
    /// </summary>
    public PosTerminalValidationResponse? Validation { get; init; }

    /// <summary>
    /// Mensagem de erro quando a chamada falhou.
    /// Null quando a chamada foi bem-sucedida.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Indica se o terminal é válido com base na resposta da API.
    /// Só faz sentido quando ApiCallSucceeded = true.
    /// </summary>
    public bool IsTerminalValid => ApiCallSucceeded && Validation is { Exists: true, IsActive: true };

    /// <summary>
    /// Indica se o terminal deve ser considerado inválido (não válido).
    /// Retorna false quando a chamada falhou (erro de rede/timeout/5xx).
    /// </summary>
    public bool IsTerminalDefinitelyInvalid => ApiCallSucceeded && (Validation is null || !Validation.Exists || !Validation.IsActive);

    /// <summary>
    /// Cria um resultado de sucesso com dados da validação.
    /// </summary>
    /// <param name="validation">Dados retornados pela API</param>
    public static TerminalValidationResult Success(PosTerminalValidationResponse validation)
        => new()
        {
            ApiCallSucceeded = true,
            Validation = validation
        };

    /// <summary>
    /// Cria um resultado de sucesso negativo (chamada OK, mas API não encontrou TerminalId).
    /// </summary>
    public static TerminalValidationResult NotFound()
        => new()
        {
            ApiCallSucceeded = true,
            Validation = null
        };

    /// <summary>
    /// Cria um resultado de falha na chamada.
    /// </summary>
    /// <param name="errorMessage">Descrição do erro</param>
    public static TerminalValidationResult ApiFailure(string errorMessage)
        => new()
        {
            ApiCallSucceeded = false,
            ErrorMessage = errorMessage
        };
}
