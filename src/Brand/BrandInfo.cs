/*
 * Defines the four fixed product variants: two brands, each with a develop copy built with a
 * `with` expression from its release record. The variants are listed in All, and Current is fixed
 * statically to ResolvePdv. Each record carries the variant's names, data folder, URLs and
 * single-instance mutex name. ReceiptHeader turns the fixed header, the store name or the display
 * name into an uppercase ASCII header no longer than half the printer column count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Brilalin.LordaZo.Brand
{
    /// <summary>
    /// Identidade da variante do produto. Este arquivo é o ponto público de
    /// leitura das constantes de cada variante.
    /// </summary>
    public sealed record BrandInfo
    {
        /// <summary>
        /// Setting FixedReceiptHeader here makes ReceiptHeader ignore the store name for this
        /// variant and for its develop copy.
        /// </summary>
        public static BrandInfo CylaTix { get; } = new()
        {
            Id = "CylaTix",
            DisplayName = "CylaTix",
            PackId = "LordaZo",
            DataFolderName = "LordaZo",
            UpdateFeedUrl = "https://cylatix.example/updates/",
            ApiBaseUrl = "https://api.cylatix.example",
            DevApiBaseUrl = "http://localhost:5288",
            WebAdminHost = "cylatix.example",
            SingleInstanceMutexName = "Brilalin.LordaZo.SingleInstance",
            FixedReceiptHeader = "LOJA MODELO"
        };

        /// <summary>
        /// FixedReceiptHeader is null, so receipts use the store name, or DisplayName when the
        /// store name is blank.
        /// </summary>
        public static BrandInfo ResolvePdv { get; } = new()
        {
            Id = "ResolvePDV",
            DisplayName = "ResolvePDV",
            PackId = "ResolvePDVDesktop",
            DataFolderName = "ResolvePDVDesktop",
            UpdateFeedUrl = "https://app.resolvepdv.example/updates/",
            ApiBaseUrl = "https://api.resolvepdv.example",
            DevApiBaseUrl = "http://localhost:5289",
            WebAdminHost = "app.resolvepdv.example",
            SingleInstanceMutexName = "Brilalin.ResolvePDVDesktop.SingleInstance",
            FixedReceiptHeader = null,
            Tagline = "Gestão de vendas para o seu varejo"
        };

        /// <summary>
        /// The with copy inherits every unset field from CylaTix, including FixedReceiptHeader and
        /// DevApiBaseUrl.
        /// </summary>
        public static BrandInfo CylaTixDevelop { get; } = CylaTix with
        {
            IsDevelop = true,
            DisplayName = "CylaTix DEV",
            PackId = "LordaZoDevelop",
            DataFolderName = "LordaZoDevelop",
            UpdateFeedUrl = "https://dev.cylatix.example/updates/",
            ApiBaseUrl = "https://api-dev.cylatix.example",
            WebAdminHost = "dev.cylatix.example",
            SingleInstanceMutexName = "Brilalin.LordaZoDevelop.SingleInstance"
        };

        /// <summary>
        /// The with copy keeps Id, DevApiBaseUrl, Tagline and the null FixedReceiptHeader from
        /// ResolvePdv.
        /// </summary>
        public static BrandInfo ResolvePdvDevelop { get; } = ResolvePdv with
        {
            IsDevelop = true,
            DisplayName = "ResolvePDV DEV",
            PackId = "ResolvePDVDesktopDevelop",
            DataFolderName = "ResolvePDVDesktopDevelop",
            UpdateFeedUrl = "https://dev.resolvepdv.example/updates/",
            ApiBaseUrl = "https://api-dev.resolvepdv.example",
            WebAdminHost = "dev.resolvepdv.example",
            SingleInstanceMutexName = "Brilalin.ResolvePDVDesktopDevelop.SingleInstance"
        };

        /// <summary>
        /// Current is assigned directly and is not picked from this list.
        /// </summary>
        public static IReadOnlyList<BrandInfo> All { get; } = [CylaTix, ResolvePdv, CylaTixDevelop, ResolvePdvDevelop];

        /// <summary>
        /// Identidade estática desta instalação.
        /// </summary>
        public static BrandInfo Current { get; } = ResolvePdv;

        public required string Id { get; init; }

        public bool IsDevelop { get; init; }

        /// <summary>
        /// Develop copies keep the release Id, so only this suffix tells them apart. Example:
        /// ResolvePdvDevelop has Id "ResolvePDV" and InstallKey "ResolvePDVDevelop".
        /// </summary>
        public string InstallKey => IsDevelop ? Id + "Develop" : Id;

        public required string DisplayName { get; init; }

        public required string PackId { get; init; }

        public required string DataFolderName { get; init; }

        public required string UpdateFeedUrl { get; init; }

        public required string ApiBaseUrl { get; init; }

        // Backend local de desenvolvimento da variante.
        public required string DevApiBaseUrl { get; init; }

        public required string WebAdminHost { get; init; }

        // Cada variante tem um mutex próprio.
        public required string SingleInstanceMutexName { get; init; }

        public string? FixedReceiptHeader { get; init; }

        public string Tagline { get; init; } = string.Empty;

        public string ReceiptHeader(string? storeName, int columns)
        {
            // A fixed header wins even when a store name is given; a null, empty or whitespace
            // store name falls back to DisplayName.
            var source = FixedReceiptHeader ?? (string.IsNullOrWhiteSpace(storeName) ? DisplayName : storeName!);
            var ascii = ToAsciiUpper(source.Trim());
            // Example: 48 columns allow 24 characters, and 1, 0 or negative column counts still
            // allow 1.
            var maxLength = Math.Max(1, columns / 2);
            return ascii.Length <= maxLength ? ascii : ascii[..maxLength];
        }

        private static string ToAsciiUpper(string value)
        {
            var builder = new StringBuilder(value.Length);
            // FormD splits accented letters into a base letter plus combining marks. Skipping the
            // marks turns "Gestão" into "GESTAO".
            foreach (var character in value.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                    continue;

                // Only characters from space to tilde are kept, uppercased. Any other character
                // becomes a space, which is not trimmed because Trim ran before this conversion.
                builder.Append(character is >= ' ' and <= '~' ? char.ToUpperInvariant(character) : ' ');
            }

            return builder.ToString();
        }
    }
}
