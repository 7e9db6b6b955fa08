using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Argon2id sobre a string PHC: re-deriva com a memória, iterações, paralelismo e salt da própria
/// string, no tamanho do hash guardado, e compara em tempo constante.
/// </summary>
public class OfflineCredentialVerifier : IOfflineCredentialVerifier
{
    /// <summary>
    /// Any malformed string (other algorithm or version, missing or bad parameter, bad base64)
    /// gives false instead of throwing.
    /// </summary>
    public bool Verify(string password, string formattedHash)
    {
        try
        {
            // "$argon2id$v=19$m=65536,t=3,p=4$salt$hash" splits into "", algorithm, version,
            // parameters, salt and hash.
            var parts = formattedHash.Split('$');
            if (parts.Length != 6 || parts[0].Length != 0 || parts[1] != "argon2id" || parts[2] != "v=19")
            {
                return false;
            }

            var parameters = parts[3].Split(',').Select(p => p.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
            if (parameters.Count != 3
                || !parameters.TryGetValue("m", out var memory) || memory <= 0
                || !parameters.TryGetValue("t", out var iterations) || iterations <= 0
                || !parameters.TryGetValue("p", out var parallelism) || parallelism <= 0)
            {
                return false;
            }

            var salt = FromUnpaddedBase64(parts[4]);
            var expected = FromUnpaddedBase64(parts[5]);
            if (salt.Length == 0 || expected.Length == 0)
            {
                return false;
            }

            using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
            {
                Salt = salt,
                MemorySize = memory,
                Iterations = iterations,
                DegreeOfParallelism = parallelism
            };
            return CryptographicOperations.FixedTimeEquals(argon2.GetBytes(expected.Length), expected);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException
                                       or IndexOutOfRangeException or InvalidOperationException)
        {
            // Bad numbers or base64, a parameter without "=", a repeated key, or parameters that
            // Argon2 refuses (e.g. memory under 4 KiB).
            return false;
        }
    }

    private static byte[] FromUnpaddedBase64(string text)
        => Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
}
