using System.Collections.Generic;
using Brilalin.LordaZo.Core.Models.Recipes;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

/// <summary>Result of listing the recipe book.</summary>
public record RecipeBookListResult(
    IReadOnlyList<RecipeSummaryDto> Recipes,
    bool IsFromCache);
