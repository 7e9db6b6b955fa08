using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Resumo leve do que ainda NÃO foi enviado ao servidor (eventos locais com
/// IsSynced=false), usado para decidir se um fechamento de caixa precisa de
/// confirmação explícita. Evita enviar a lista completa de eventos à UI.
/// </summary>
/// <param name="Total">Qtde de eventos de venda pendentes (qualquer estado de retry).</param>
/// <param name="Abandoned">Dentre os acima, quantos atingiram o limite de tentativas e
/// pararam de ser considerados pendentes (nem o sync nem o count os incluem).</param>
/// <param name="CashMovements">Dentre os 'Total', quantos são movimentações de caixa
/// (CashMovementRecorded: sangria/suprimento). Substituem o saque automático (removido)
/// e precisam aparecer na mensagem de aviso — a verificação de pendência
/// continua pegando QUALQUER evento não-sincronizado, estas entram no 'Total'.</param>
public sealed record PendingSalesSummary(int Total, int Abandoned, int CashMovements = 0)
{
    /// <summary>
    /// Abandoned events still count toward Total, so a till whose events all ran out of retries
    /// still shows the warning.
    /// </summary>
    public bool HasPending => Total > 0;
}

/// <summary>
/// Lógica pura de pendência. Mora em Core (sem MAUI, sem DB) para ser testável
/// no brilalin-cylatix-desktop.Tests. A decisão "eventos reais vs. rótulos" é o ponto crítico:
/// usar o rótulo errado faria a tela de fechamento nunca abrir.
///
/// O conjunto de detecção é {OrderCreated, OrderCancelled} — igual ao da
/// RECONCILIAÇÃO (ClosingCheckCalculator). O antes vigente ({OrderCreated, CashWithdrawalMade})
/// contradizia a reconciliação (que aceita OrderCancelled) e,
/// pior, nunca detectava a 2ª metade de pendência do domínio de dinheiro: uma venda em
/// dinheiro recebida com rede caída é salva offline ANTES de ser notificada, e o evento de
/// sangria dela bate na mesma rede caída — vendas pendentes eram invisíveis à tela.
/// </summary>
public static class PendingSalesGuard
{
    /// <summary>
    /// Espelho de EventPublisher.RetryingEventSynchronizer.MaxRetries. Evento com RetryCount
    /// igual ou acima disso fica para trás (para de contar como pendente) para sempre, salvo
    /// reenvio manual. Manter o valor em sincronia — está documentado nesse arquivo.
    /// </summary>
    public const int MaxSyncRetryCount = 5;

    /// <summary>Eventos que representam venda pendente. OrderCancelled conta o trabalho real de notificar o cancelamento.</summary>
    private static readonly HashSet<string> SaleEventTypes = new(StringComparer.Ordinal)
    {
        "OrderCreated",
        "OrderCancelled"
    };

    /// <summary>
    /// Ordinal comparison makes the match case-sensitive; "ordercreated" would not count as a sale.
    /// </summary>
    public static bool IsSaleEvent(LocalEvent localEvent) => SaleEventTypes.Contains(localEvent.EventType);

    /// <summary>
    /// Evento de movimentação de caixa (sangria/suprimento). Hoje todo accountable
    /// originado do log de caixa é <c>CashMovementRecorded</c> (sangria/suprimento);
    /// o que viesse a ser recebido de nuvem (EventId = outro aparelho) é ignorado por
    /// 'CashMovements' e permanece invisível ao import (o relatório puxa o resultado
    /// líquido da nuvem na reconciliação).
    /// </summary>
    public static bool IsCashMovementEvent(LocalEvent localEvent) => localEvent.EventType == "CashMovementRecorded";

    public static PendingSalesSummary Summarize(IEnumerable<LocalEvent> unsyncedEvents)
    {
        // Only sale and cash-movement events are counted; any other unsynced event types are left
        // out of every number.
        var pending = unsyncedEvents.Where(e => IsSaleEvent(e) || IsCashMovementEvent(e)).ToList();
        // An event with RetryCount of exactly 5 already counts as abandoned, because the test is
        // >=.
        var abandoned = pending.Count(e => e.RetryCount >= MaxSyncRetryCount);
        var cashMovements = pending.Count(IsCashMovementEvent);
        // With no matching events this gives (0, 0, 0), and HasPending is false.
        return new PendingSalesSummary(pending.Count, abandoned, cashMovements);
    }

    /// <summary>
    /// Mensagem exibida em <c>ConfirmMenuClosingAsync</c>. Deixa explícito que a única
    /// ação segura é tentar o reenvio antes de fechar.
    /// </summary>
    public static string BuildMessage(PendingSalesSummary summary)
    {
        // The plural is chosen from Total alone. With Total 1 the text is singular even when that
        // one pending item is a cash movement.
        var many = summary.Total > 1;
        // Sangria/suprimento são pendências de caixa comuns (substituíram o saque
        // automático, removido): explicitá-las na mensagem de aviso e — quando
        // há MISTURA com vendas — dar o rótulo unificado do domínio de dinheiro,
        // alinhado ao ImportResultDialog da importação. Com vendas puras o texto
        // fica bit-a-bit igual ao de sempre.
        var subject = summary.CashMovements == 0
            ? (many ? $"{summary.Total} vendas deste caixa" : "1 venda deste caixa")
            : (many
                ? $"{summary.Total} operações deste caixa (vendas, sangrias ou suprimentos)"
                : "1 operação deste caixa (venda, sangria ou suprimento)");

        var lines = new List<string>
        {
            many
                ? subject + " ainda não foram enviadas ao servidor."
                : subject + " ainda não foi enviada ao servidor."
        };

        // With Total 3 and Abandoned 3 the "Todas" line is shown; with Abandoned 1 it reads "1
        // delas falharam…".
        if (summary.Abandoned > 0)
        {
            lines.Add(summary.Abandoned == summary.Total
                ? (many
                    ? "Todas falharam no envio repetidas vezes e não serão reenviadas sozinhas."
                    : "Ela falhou no envio repetidas vezes e não será reenviada sozinha.")
                : $"{summary.Abandoned} delas falharam no envio repetidas vezes e não serão reenviadas sozinhas.");
        }

        lines.Add(many
            ? "Se você fechar agora, elas NÃO entrarão no total esperado da conferência."
            : "Se você fechar agora, ela NÃO entrará no total esperado da conferência.");
        lines.Add("Recomendado: verifique a conexão e tente novamente.");
        lines.Add("Fechar o caixa mesmo assim?");

        // The lines are separated by blank lines, one paragraph each, in the order they were
        // added.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }
}
