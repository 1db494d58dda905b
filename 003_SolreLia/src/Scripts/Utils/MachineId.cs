/*
 * Returns the Windows MachineGuid as an anonymous machine identifier, caching the first result for
 * the life of the process.
 */
using System;
using Microsoft.Win32;
using SolreLia.Scripts.Log;

namespace SolreLia.Scripts.Utils
{
    /// <summary>
    /// 机器标识工具类 - 读取Windows系统的机器GUID作为匿名标识
    /// </summary>
    public static class MachineId
    {
        private const string FallbackId = "unknown-machine";
        private static string _cached;

        /// <summary>
        /// 获取机器唯一标识（MachineGuid）。读取失败时返回"unknown-machine"。
        /// </summary>
        public static string Get()
        {
            // The fallback is cached too, so a failed read is not retried until restart.
            if (_cached != null) return _cached;

            try
            {
                // The 64-bit view reads the real key even from a 32-bit process, instead of the
                // redirected one.
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var value = key?.GetValue("MachineGuid") as string;
                // A missing key, a missing value, a non-string value or a blank value all end in
                // the fallback.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _cached = value;
                    return _cached;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to read MachineGuid", ex);
            }

            _cached = FallbackId;
            return _cached;
        }
    }
}
