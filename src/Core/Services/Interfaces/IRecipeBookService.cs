/*
 * Recipe book access per store, in cached and refresh pairs for the summary list and for one
 * product's detail, each cancellable. Invalidate takes no store id, so it is not scoped to one
 * store.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Recipes;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IRecipeBookService
{
    Task<RecipeBookListResult> GetCachedRecipesAsync(Guid storeId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RecipeSummaryDto>> RefreshRecipesAsync(Guid storeId, CancellationToken cancellationToken = default);
    Task<RecipeDetailDto?> GetCachedRecipeDetailAsync(Guid storeId, Guid productId, CancellationToken cancellationToken = default);
    Task<RecipeDetailDto?> RefreshRecipeDetailAsync(Guid storeId, Guid productId, CancellationToken cancellationToken = default);
    void Invalidate();
}
