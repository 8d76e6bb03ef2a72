/*
 * Stores each device's camera credentials in the cam_auth table. Passwords are AES-encrypted
 * before they are written and decrypted when the table is loaded. Every method opens its own
 * connection from the shared role database configuration and runs one parameterized statement.
 * Failures are logged rather than rethrown. The static key and IV are assigned by the constructor,
 * so the static encrypt and decrypt helpers only work once at least one instance has been built;
 * before that, their failures are caught and they return their fallback values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Microsoft.Data.SqlClient;

namespace SmartSearch.Plugin.Server.Database
{
    /// <summary>
    /// Camera authentication DAO.
    ///
    /// Kept separate from <see cref="RoleDatabase"/> so credential-encryption
    /// concerns don’t leak into the generic DB wrapper.
    /// </summary>
    internal class CameraAuthDao
    {
        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(CameraAuthDao));

        private readonly RoleDatabase _db;
        /// <summary>
        /// These are static and shared by every instance; each construction overwrites them with
        /// the same values.
        /// </summary>
        private static byte[] key;
        private static byte[] iv;

        public CameraAuthDao(RoleDatabase db)
        {
            _db = db;
            // Aes accepts keys of 16, 24 or 32 bytes and an IV of exactly 16 bytes. These strings
            // must encode to those lengths in UTF-8, or the Key and IV setters throw inside the
            // helpers' try blocks.
            key = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_32_BYTES_LONG___");
            iv = Encoding.UTF8.GetBytes("PLACEHOLDER_IV16");
        }

        /// <summary>
        /// Load all cam_auth rows into a dictionary keyed by device guid.
        /// </summary>
        public Dictionary<Guid, (string username, string password, string devtype)> LoadAll()
        {
            // If a guid appears more than once, the row read last overwrites the earlier entry.
            var map = new Dictionary<Guid, (string, string, string)>();

            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            {
                using (var cmd = new SqlCommand("SELECT guid, username, password, devtype FROM cam_auth", conn))
                {
                    try
                    {
                        conn.Open();
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var guid = reader.GetGuid(0);
                                var username = reader.IsDBNull(1) ? null : reader.GetString(1);
                                // The password column holds raw ciphertext. A NULL stays null here
                                // and then decrypts to an empty string.
                                var encPassword = reader.IsDBNull(2) ? null : (byte[])reader[2];
                                var devType = reader.IsDBNull(3) ? null : reader.GetString(3);

                                // Decryption failures yield an empty string, so the row is still
                                // added, just with an empty password.
                                string decrypted = DecryptPassword(encPassword);
                                map[guid] = (username, decrypted, devType);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception partway through keeps the rows already read. Callers get a
                        // partial or empty map, never an exception.
                        _logger.TraceError(ex, "Failed to load cam_auth: " + ex.Message);
                    }
                    return map;
                }
            }
        }

        /// <summary>
        /// Save (upsert) camera credentials to cam_auth. Encrypts the password
        /// via AES-CBC / PKCS7 / hardcoded key+IV.
        /// </summary>
        public void Save(Guid guid, string username, string password)
        {
            // A null or empty password encrypts to null, which is sent as DBNull and clears any
            // stored password.
            byte[] encPassword = EncryptPassword(password);

            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            {
                // Atomic upsert: existing cam_auth table has PK (guid) so UPSERT
                // is one statement.
                using (var cmd = new SqlCommand(
                    "IF EXISTS (SELECT 1 FROM cam_auth WHERE guid = @guid) " +
                    "UPDATE cam_auth SET username = @username, password = @password WHERE guid = @guid " +
                    "ELSE INSERT INTO cam_auth (guid, username, password) VALUES (@guid, @username, @password)",
                    conn))
                {
                    cmd.Parameters.Add(new SqlParameter("@guid",     System.Data.SqlDbType.UniqueIdentifier) { Value = guid });
                    // The username parameter is declared as NVarChar(32), so it holds at most 32
                    // characters.
                    cmd.Parameters.Add(new SqlParameter("@username", System.Data.SqlDbType.NVarChar, 32)    { Value = (object)username ?? DBNull.Value });
                    // With PKCS7 the ciphertext length is the next multiple of 16 above the UTF-8
                    // length. A 10-byte password gives 16 bytes and a 16-byte password gives 32,
                    // so inputs of up to 127 bytes fit the declared 128.
                    cmd.Parameters.Add(new SqlParameter("@password", System.Data.SqlDbType.VarBinary, 128)   { Value = (object)encPassword ?? DBNull.Value });

                    try
                    {
                        conn.Open();
                        // The insert branch never sets devtype; only SaveDevType writes that
                        // column.
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        _logger.TraceError(ex, $"Failed to save cam_auth for {guid}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Save the devType column only.
        /// </summary>
        public void SaveDevType(Guid guid, string devType)
        {
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            {
                // This changes only an existing row. If Save has not created the row for this
                // guid, the update affects nothing and no error is raised.
                using (var cmd = new SqlCommand(
                    "UPDATE cam_auth SET devtype = @devtype WHERE guid = @guid",
                    conn))
                {
                    cmd.Parameters.Add(new SqlParameter("@guid",    System.Data.SqlDbType.UniqueIdentifier) { Value = guid });
                    cmd.Parameters.Add(new SqlParameter("@devtype", System.Data.SqlDbType.VarChar, 32)       { Value = (object)devType ?? DBNull.Value });

                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        _logger.TraceError(ex, $"Failed to save cam_auth devtype for {guid}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Delete cam_auth entry for a device.
        /// </summary>
        public void Delete(Guid guid)
        {
            using (var conn = _db.DbConfiguration.CreateSqlDatabaseConnection())
            {
                using (var cmd = new SqlCommand(
                    "DELETE FROM cam_auth WHERE guid = @guid",
                    conn))
                {
                    cmd.Parameters.Add(new SqlParameter("@guid", System.Data.SqlDbType.UniqueIdentifier) { Value = guid });

                    try
                    {
                        conn.Open();
                        // Deleting a guid that has no row affects zero rows and is not treated as
                        // an error.
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        _logger.TraceError(ex, $"Failed to delete cam_auth for {guid}: {ex.Message}");
                    }
                }
            }
        }

        // --- Password encryption ---

        /// <summary>
        /// Encrypt a plain string to AES-CBC(PKCS7) with hardcoded key+iv.
        /// Returns the encrypted bytes, or null for empty input or on failure.
        /// </summary>
        public static byte[] EncryptPassword(string plainText)
        {
            // Null and empty input both map to null, so an empty password is never encrypted.
            if (string.IsNullOrEmpty(plainText))
                return null;

            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            using (var sw = new StreamWriter(cs))
                            {
                                // StreamWriter encodes as UTF-8 without a byte-order mark.
                                // Disposing it flushes into the CryptoStream, whose disposal
                                // writes the final padded block. The array must therefore be taken
                                // only after both inner usings close.
                                sw.Write(plainText);
                            }
                        }
                        // The MemoryStream is still open at this point, so ToArray returns the
                        // complete ciphertext.
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Failed to EncryptPassword: " + ex.Message);
                // Callers get the same null for a failure as for empty input, and Save stores
                // either one as DBNull.
                return null;
            }
        }

        /// <summary>
        /// Decrypt AES-encrypted bytes back to a plain string.
        /// Returns empty string on failure.
        /// </summary>
        public static string DecryptPassword(byte[] decryptBytes)
        {
            // A NULL column or a zero-length blob is treated as "no password".
            if (decryptBytes == null || decryptBytes.Length == 0)
                return string.Empty;

            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (var ms = new MemoryStream(decryptBytes))
                    {
                        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            using (var sr = new StreamReader(cs))
                            {
                                // Reading to the end makes the decryptor check the PKCS7 padding.
                                // Data written under another key, or a length that is not a
                                // multiple of 16, throws here.
                                return sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Failed to DecryptPassword: " + ex.Message);
                // An empty string is returned both on failure and for missing data, so callers
                // cannot tell the two apart.
                return string.Empty;
            }
        }
    }
}
