using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>DTO de Categoria compatível com API .NET (JSON em camelCase)</summary>
public class CategoryDto : INotifyPropertyChanged
{
    private bool _isSelected;

    /// <summary>
    /// The JSON key is "categoryId", not "id".
    /// </summary>
    [JsonPropertyName("categoryId")]
    public Guid Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("description")]
    public string? Description { get; set; }
    /// <summary>
    /// Icon has no JSON mapping, so it keeps this default after deserialization.
    /// </summary>
    public string Icon { get; set; } = "🏪"; // Ícone padrão (API não fornece)
    public string? ImageCachePath { get; set; }

    /// <summary>
    /// Flag de ativação da categoria — vem do contrato da API (<c>isActive</c>).
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Fires only on a real change, so setting the same value again does not re-raise the
            // event in the bound list.
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
