using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Данные компьютера для лицензий с ограничением по устройствам и папка с токеном и кэшами лицензий.
    /// </summary>
    public static class HardwareInfoHelper
    {
        /// <summary>
        /// Hex SHA-256 of the Windows machine id and the machine name; where the registry is not
        /// there, of the machine name alone. The raw id never leaves the computer.
        /// </summary>
        public static string GetMachineHash()
        {
            var source = ReadMachineGuid() + "|" + GetMachineName();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string GetMachineName() => Environment.MachineName;

        /// <summary>%AppData%\LorroFen: токен входа и файлы license_cache_*.dat.</summary>
        public static string AppDataDir()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid") as string ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
