/*
 * The few .NET 8 members that the code calls and that neither .NET Framework 4.8 nor the Polyfill
 * package provides, and the opening of URLs and documents, which under Mono works through the
 * shell only for existing files and otherwise needs xdg-open.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace RenteVel;

internal static class Compat
{
    static readonly ConditionalWeakTable<TextBox, ToolTip> Hints = new();

    /// <summary>
    /// Opens a URL or document with the user's default program.
    /// </summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Win32Exception) { Process.Start(new ProcessStartInfo("xdg-open") { Arguments = "\"" + target + "\"", UseShellExecute = false }); }
    }

    /// <summary>
    /// Mono draws no cue banner, so the hint is the box's tooltip and never becomes its Text.
    /// </summary>
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var tip) ? tip.GetToolTip(box) : "";
            set => Hints.GetValue(box, _ => new ToolTip()).SetToolTip(box, value);
        }
    }

    extension(MailAddress)
    {
        public static bool TryCreate(string? address, [NotNullWhen(true)] out MailAddress? result)
        {
            try { result = string.IsNullOrEmpty(address) ? null : new MailAddress(address); }
            catch (FormatException) { result = null; }
            return result != null;
        }
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    extension(RSA rsa)
    {
        /// <summary>
        /// Reads a SubjectPublicKeyInfo PEM ("BEGIN PUBLIC KEY") holding an RSA key.
        /// </summary>
        public void ImportFromPem(string pem)
        {
            var der = Convert.FromBase64String(System.Text.RegularExpressions.Regex.Replace(pem, "-----[^-]+-----|\\s", ""));
            var position = 0;
            int Enter(byte tag)
            {
                if (der[position++] != tag) throw new CryptographicException("Geçersiz açık anahtar.");
                int length = der[position++];
                if (length < 0x80) return length;
                var bytes = length & 0x7f;
                for (length = 0; bytes > 0; bytes--) length = length << 8 | der[position++];
                return length;
            }
            byte[] Read(byte tag)
            {
                var length = Enter(tag);
                var value = der.Skip(position).Take(length).ToArray();
                position += length;
                return value;
            }
            Enter(0x30); Read(0x30); Enter(0x03); position++; Enter(0x30);
            var modulus = Read(0x02).SkipWhile(b => b == 0).ToArray();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = Read(0x02) });
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0, index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
