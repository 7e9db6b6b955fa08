namespace Brilalin.LordaZo.Shared.Helpers;

/// <summary>
/// Conversões de datas vindas do servidor/banco local.
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    /// Trata o valor como UTC, qualquer que seja o Kind, e converte para o horário local.
    /// </summary>
    public static DateTime ToLocalFromUtc(this DateTime value) =>
        DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
}
