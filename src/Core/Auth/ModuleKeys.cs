/*
 * String keys for optional modules; ModuleAccess compares them case-insensitively, and its
 * fallback only ever adds Delivery.
 */
namespace Brilalin.LordaZo.Core.Auth;

public static class ModuleKeys
{
    public const string Delivery = "delivery";
    public const string Variants = "variants";
    public const string TableOrdering = "table-ordering";
    public const string KitchenDisplay = "kitchen-display";
}
