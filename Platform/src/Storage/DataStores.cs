using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Platform.Diagnostics;
using Platform.Utility;

namespace Platform.Storage
{
    /// <summary>
    /// Keeps each value as plain text under the application's registry key; a key such as
    /// "UserInfo|Email" names the subkey UserInfo and its value Email.
    /// </summary>
    public class UnprotectedDataStore : IDataStore
    {
        private readonly RegistryKey _key;

        public UnprotectedDataStore(RegistryKey key)
        {
            _key = Require.IsNotNull(key, "key");
        }

        public object GetValue(string key)
        {
            return RegistryUtility.GetValue(_key, key);
        }

        /// <summary>
        /// Stores the string form of value, for example of a JSON token.
        /// </summary>
        public void SetValue(string key, object value)
        {
            RegistryUtility.SetValue(_key, key, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Keeps each value encrypted for the current user (DPAPI) as binary data under the
    /// application's registry key; plain text values there read as absent.
    /// </summary>
    public class ProtectedDataStore : IDataStore
    {
        private readonly RegistryKey _key;

        public ProtectedDataStore(RegistryKey key)
        {
            _key = Require.IsNotNull(key, "key");
        }

        public object GetValue(string key)
        {
            var data = RegistryUtility.GetValue(_key, key) as byte[];
            return data == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
        }

        public void SetValue(string key, object value)
        {
            byte[] plain = Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            RegistryUtility.SetValue(_key, key, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser),
                RegistryValueKind.Binary, Environment.DataStoreKeySeparator);
        }
    }
}
