using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.Delivery;

namespace Brilalin.LordaZo.Features.Delivery;

/// <summary>
/// Coluna do board de pedidos delivery — agrupa os pedidos de
/// um mesmo status operacional, com suporte a pendentes agendados para depois.
/// </summary>
public class DeliveryBoardColumn : ObservableObject
{
    /// <summary>
    /// Key, title and accent are fixed for the column's lifetime; only the two collections change.
    /// </summary>
    public DeliveryBoardColumn(string key, string title, string accent)
    {
        Key = key;
        Title = title;
        Accent = accent;
    }

    /// <summary>Identificador técnico da coluna (usado pelo layout da view).</summary>
    public string Key { get; }

    /// <summary>Título humano exibido no cabeçalho da coluna.</summary>
    public string Title { get; }

    /// <summary>Cor de destaque (hex) aplicada ao topo e ao badge da coluna.</summary>
    public string Accent { get; }

    /// <summary>Pedidos em aberto neste status, na ordem da fila.</summary>
    public ObservableCollection<DeliveryOrderDto> Orders { get; } = [];

    /// <summary>
    /// Pedidos pendentes do mesmo status agendados para um horário futuro —
    /// exibidos em seção própria "Pendentes agendados".
    /// </summary>
    public ObservableCollection<DeliveryOrderDto> Scheduled { get; } = [];

    /// <summary>Total de cards na coluna (abertos + agendados).</summary>
    public int Count => Orders.Count + Scheduled.Count;

    /// <summary>
    /// Counts scheduled orders too, so a column holding only scheduled orders is not empty.
    /// </summary>
    public bool IsEmpty => Count == 0;

    public bool HasScheduled => Scheduled.Count > 0;

    /// <summary>Atualiza contadores e estado vazio após mudanças nas coleções.</summary>
    public void NotifyCounts()
    {
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasScheduled));
    }
}
