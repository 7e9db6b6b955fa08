namespace Brilalin.LordaZo.Core.Variants;

using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// The codebar flow's variant counterpart of <see cref="VariantPicker" /> — resolves a scanned
/// barcode back to the concrete variant it was issued for, so the cashier never picks one in the modal.
/// </summary>
public static class VariantScan
{
    /// <summary>
    /// The variant a scanned code resolves to. A stored <c>barcode.VariantId</c> resolves the catalog
    /// variant; otherwise the product barcode lists are matched on trimmed code. Null for a
    /// product-level barcode or an unknown variant id — the caller falls back to the variant picker.
    /// </summary>
    public static ProductVariantDto? Resolve(ProductDetailDto product, LocalBarcode barcode, string scannedCode)
    {
        var variants = product.Variants;
        // No variants means nothing to resolve, even when the barcode carries a variant id.
        if (variants is null || variants.Count <= 0)
        {
            return null;
        }

        var id = barcode.VariantId;
        if (string.IsNullOrWhiteSpace(id))
        {
            var code = scannedCode.Trim();
            // Only variant-bound entries qualify; a product-level barcode with the same code is
            // skipped so it can't masquerade as a variant.
            id = product.Barcodes.FirstOrDefault(b => b.VariantId.HasValue && b.Code.Trim() == code)
                ?.VariantId?.ToString();
        }

        // A non-GUID or unresolved id yields null, sending the caller back to the picker.
        return Guid.TryParse(id, out var variantId) ? VariantPicker.ResolveScan(variants, variantId) : null;
    }
}
