namespace Brilalin.LordaZo.Core.Models.Recipes;

/// <summary>
/// Status calculado de uma receita.
/// </summary>
public enum RecipeStatus
{
    /// <summary>
    /// Complete is zero, so a default-initialised status reads as Complete rather than None.
    /// </summary>
    Complete = 0,
    PreparationPending = 1,
    None = 2
}
