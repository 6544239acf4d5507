/*
 * Reads the key id from a Data Protection payload and rewrites that key's XML file on disk,
 * replacing the text ".AspNet.DataProtection" with ".AspNetCore.DataProtection". TryFixKeyForData
 * decodes the payload with the nested Base64url helpers and takes the key id from it. It then
 * passes the id to TryFixKeyForId, which looks for the key file in the default per-user key
 * directory on Windows or Linux. Both steps log and swallow their exceptions, so callers see no
 * failure.
 */
using System;
using System.IO;
using System.Linq;
using Jalrivan.Common;
using NLog;

namespace Web.Services
{
    public static class DataProtectorKeyFixer
    {
        /// <summary>
        /// These are Base64url helpers: '-' and '_' stand in for '+' and '/', and padding is left
        /// off.
        /// </summary>
        private static class WebEncoders
        {
            public static byte[] Base64UrlDecode(string input)
            {
                // Padding is restored from the length. For example, 22 characters (22 % 4 = 2) get
                // two '=' to make 24.
                var paddingCharsToAdd = DataProtectorKeyFixer.WebEncoders.GetNumBase64PaddingCharsToAddForDecode(input.Length);
                var buffer = new char[checked(input.Length + paddingCharsToAdd)];
                input.CopyTo(0, buffer, 0, input.Length);
                for (var i = 1; i <= paddingCharsToAdd; i++)
                {
                    buffer[buffer.Length - i] = '=';
                }

                for (var j = 0; j < buffer.Length; j++)
                {
                    switch (buffer[j])
                    {
                        case '-':
                            buffer[j] = '+';
                            break;
                        case '_':
                            buffer[j] = '/';
                            break;
                    }
                }

                // Characters outside the Base64 alphabet make this throw, and TryFixKeyForData
                // catches the exception.
                return Convert.FromBase64CharArray(buffer, 0, buffer.Length);
            }

            public static string Base64UrlEncode(byte[] input)
            {
                if (input.Length == 0)
                {
                    return string.Empty;
                }

                // The buffer is sized for padded output, 4 characters per 3 input bytes rounded
                // up. For example, 5 bytes need 8 characters.
                var buffer = new char[DataProtectorKeyFixer.WebEncoders.GetNumBase64CharsRequiredForInput(input.Length)];
                var numBase64Chars = Convert.ToBase64CharArray(input, 0, input.Length, buffer, 0);
                for (var i = 0; i < numBase64Chars; i++)
                {
                    switch (buffer[i])
                    {
                        case '+':
                            buffer[i] = '-';
                            break;
                        case '/':
                            buffer[i] = '_';
                            break;
                        case '=':
                            // Padding only appears at the end, so the string is cut at the first
                            // '='.
                            return new string(buffer, 0, i);
                    }
                }

                return new string(buffer, 0, numBase64Chars);
            }

            private static int GetNumBase64CharsRequiredForInput(int inputLength)
            {
                return checked((inputLength + 2) / 3 * 4);
            }

            private static int GetNumBase64PaddingCharsInString(string str)
            {
                if (str[str.Length - 1] != '=')
                {
                    return 0;
                }

                if (str[str.Length - 2] != '=')
                {
                    return 1;
                }

                return 2;
            }

            private static int GetNumBase64PaddingCharsToAddForDecode(int inputLength)
            {
                switch (inputLength % 4)
                {
                    case 0:
                        return 0;
                    case 2:
                        return 2;
                    case 3:
                        return 1;
                    // Unpadded Base64 of any byte count has a length of 0, 2 or 3 mod 4, so a
                    // remainder of 1 cannot be valid.
                    default:
                        throw new Exception("Invalid padding");
                }
            }
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static void TryFixKeyForData(string protectedData)
        {
            Guid keyId;

            try
            {
                var decoded = DataProtectorKeyFixer.WebEncoders.Base64UrlDecode(protectedData);
                // Skips the first four bytes and takes the next 16 as the key's Guid. A payload
                // shorter than 20 bytes yields fewer than 16 bytes, and the Guid constructor
                // throws.
                var keyIdData = decoded.Skip(4).Take(16).ToArray();
                keyId = new Guid(keyIdData);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to parse key");
                return;
            }

            TryFixKeyForId(keyId);
        }

        private static void TryFixKeyForId(Guid keyId)
        {
            try
            {
                string keyDirectory;

                var osType = EnvironmentUtils.GetOsType();

                switch (osType)
                {
                    case OsType.Windows:
                        // These are the default per-user key folders. Any other OS type returns
                        // without changing anything.
                        keyDirectory = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\ASP.NET\DataProtection-Keys");
                        break;
                    case OsType.Linux:
                        keyDirectory = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".aspnet/DataProtection-Keys");
                        break;
                    default:
                        return;
                }

                // A missing directory throws, and Single throws unless exactly one file name
                // contains the id. The catch below logs both cases.
                var keyPath = Directory.GetFiles(keyDirectory, "*" + keyId.ToString("D") + "*.xml").Single();

                var keyData = File.ReadAllText(keyPath);

                // Only files holding the old name are rewritten. The new name does not contain the
                // old one, so repeat calls leave a rewritten file alone.
                if (keyData.Contains(".AspNet.DataProtection"))
                {
                    Log.Info("Fixing DPAPI key for RC2 compatibility: " + keyPath);
                    var newData = keyData.Replace(".AspNet.DataProtection", ".AspNetCore.DataProtection");
                    File.WriteAllText(keyPath, newData);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to fix key for " + keyId.ToString());
            }
        }
    }
}
