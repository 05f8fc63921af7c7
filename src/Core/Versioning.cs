/*
 * The product's and the eAU part's versions in the "10.00.00.00" form, and the password
 * generator that the SQL logins use.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace TcCore.utils
{
    public static class Versioning
    {
        public static readonly string Version = "10.01.00.00";

        public static string FullVersion => Version;

        public static Version GetVersion(string version) => System.Version.Parse(version);

        public static string GetVersionAsString(Version version) => $"{version.Major:00}.{version.Minor:00}.{version.Build:00}.{version.Revision:00}";
    }
}

namespace eAU_Manager.core
{
    public static class Versioning
    {
        public static readonly string Version = "22.01.00.00";

        public static string FullVersion => Version;
    }
}

namespace Brabenia.TimeCard.TcCore.utils
{
    public static class RandomDomainsavePasswordGenerator
    {
        // No quote, semicolon, equals sign or brace, so the password is safe inside a connection
        // string and a T-SQL literal.
        private static readonly string[] CharacterGroups = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "-_.!*+#" };

        /// <summary>
        /// A random password of the given length (at least four) that holds a character of each
        /// group, as SQL Server's password policy asks.
        /// </summary>
        public static string GetSavePassword(int length)
        {
            var all = string.Concat(CharacterGroups);
            using (var random = new RNGCryptoServiceProvider())
            {
                int Next(int max)
                {
                    var bytes = new byte[4];
                    random.GetBytes(bytes);
                    return (int)(BitConverter.ToUInt32(bytes, 0) % max);
                }

                var chars = Enumerable.Range(0, length).Select(i => i < CharacterGroups.Length ? CharacterGroups[i][Next(CharacterGroups[i].Length)] : all[Next(all.Length)]).ToArray();
                // Shuffle, so the groups do not always stand at the start.
                for (int i = chars.Length - 1; i > 0; i--)
                {
                    int j = Next(i + 1);
                    (chars[i], chars[j]) = (chars[j], chars[i]);
                }
                return new string(chars);
            }
        }
    }
}
