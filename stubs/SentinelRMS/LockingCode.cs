// Stand-in for the Sentinel RMS SDK (com.sntl.licensing): the machine data behind lock codes and
// the check that the contact server is this machine. Data is really read from this machine:
// WMI on Windows, files under /proc, /sys and /etc on Linux/Mono.
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace com.sntl.licensing
{
    internal static class ContactServer
    {
        internal static string Normalize(string server)
        {
            return string.IsNullOrWhiteSpace(server) ? "localhost" : server.Trim();
        }

        // Reachable means NO-NET, or an address that is loopback or one of this machine's own.
        internal static bool IsReachable(string server)
        {
            server = Normalize(server);
            if (string.Equals(server, "NO-NET", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress[] targets;
            try
            {
                targets = Dns.GetHostAddresses(server);
            }
            catch (Exception)
            {
                return false;
            }
            var own = new System.Collections.Generic.HashSet<IPAddress>();
            try
            {
                own.UnionWith(Dns.GetHostAddresses(Dns.GetHostName()));
            }
            catch (Exception)
            {
            }
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    own.UnionWith(nic.GetIPProperties().UnicastAddresses.Select(u => u.Address));
                }
            }
            catch (Exception)
            {
            }
            return targets.Any(a => IPAddress.IsLoopback(a) || own.Contains(a));
        }
    }

    internal static class LockingCode
    {
        // Status code: locking criterion not available on this machine (also for selector 0
        // and for unknown bits).
        internal const int NotAvailable = 210051;

        // SHA-256 over "<bit>:<value>\n" for every bit set in the selector, ascending, where <bit>
        // is the bit's value (1, 2, 4, ...); the code is the first 8 bytes as uppercase hex.
        internal static string Compute(long selector)
        {
            if (selector <= 0)
            {
                throw new LicensingException(NotAvailable, "Locking criterion " + selector + " not available on this machine");
            }
            var data = new StringBuilder();
            for (int i = 0; i < 63; i++)
            {
                long bit = 1L << i;
                if ((selector & bit) == 0)
                {
                    continue;
                }
                string value = Criterion(bit);
                if (string.IsNullOrEmpty(value))
                {
                    throw new LicensingException(NotAvailable, "Locking criterion " + bit + " not available on this machine");
                }
                data.Append(bit).Append(':').Append(value).Append('\n');
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data.ToString()));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        // Returns null when the machine cannot give the criterion. 1 IDProm, 128 CID key,
        // 256 custom, 1024 customEx and unknown bits are never available.
        private static string Criterion(long bit)
        {
            try
            {
                switch (bit)
                {
                    case 2: return IpAddress();
                    case 4: return IsWindows ? SystemVolumeSerial() : RootFileSystemUuid();
                    case 8: return Dns.GetHostName();
                    case 16: return MacAddress();
                    case 2048: return IsWindows ? WindowsDiskSerial() : LinuxDiskSerial();
                    case 4096: return IsWindows ? Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId") : LinuxCpuInfo();
                    case 8192: return IsWindows ? Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID") : LinuxUuid();
                    default: return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static NetworkInterface[] UpInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToArray();
        }

        private static string IpAddress()
        {
            return UpInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();
        }

        private static string MacAddress()
        {
            return UpInterfaces()
                .Select(n => n.GetPhysicalAddress())
                .FirstOrDefault(p => p != null && p.GetAddressBytes().Length > 0)?.ToString();
        }

        private static string SystemVolumeSerial()
        {
            string drive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
            return Wmi("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='" + drive + "'", "VolumeSerialNumber");
        }

        private static string WindowsDiskSerial()
        {
            return Wmi("SELECT SerialNumber FROM Win32_PhysicalMedia", "SerialNumber")
                ?? Wmi("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber");
        }

        // Catches everything, including a failure to load System.Management.
        private static string Wmi(string query, string property)
        {
            try
            {
                return WmiQuery(query, property);
            }
            catch (Exception)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string WmiQuery(string query, string property)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    string value = item[property]?.ToString().Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        private static string ReadText(string path)
        {
            try
            {
                string text = File.ReadAllText(path).Trim();
                return text.Length > 0 ? text : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string RootFileSystemUuid()
        {
            Match m = Regex.Match(ReadText("/proc/cmdline") ?? "", @"(?:^|\s)root=UUID=(\S+)");
            if (m.Success)
            {
                return m.Groups[1].Value;
            }
            string device = (ReadText("/proc/mounts") ?? "").Split('\n')
                .Select(l => l.Split(' '))
                .Where(f => f.Length > 1 && f[1] == "/")
                .Select(f => f[0])
                .LastOrDefault();
            if (device == null || !device.StartsWith("/dev/") || !Directory.Exists("/dev/disk/by-uuid"))
            {
                return null;
            }
            foreach (string link in Directory.GetFiles("/dev/disk/by-uuid"))
            {
                string target = ReadLink(link);
                if (target != null && Path.GetFullPath(Path.Combine("/dev/disk/by-uuid", target)) == device)
                {
                    return Path.GetFileName(link);
                }
            }
            return null;
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            long length = readlink(path, buffer, (IntPtr)buffer.Length).ToInt64();
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }

        private static string LinuxDiskSerial()
        {
            if (!Directory.Exists("/sys/block"))
            {
                return null;
            }
            return Directory.GetDirectories("/sys/block")
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => ReadText(Path.Combine(d, "device", "serial")))
                .FirstOrDefault(s => s != null);
        }

        private static string LinuxCpuInfo()
        {
            string cpuinfo = ReadText("/proc/cpuinfo");
            if (cpuinfo == null)
            {
                return null;
            }
            string first = Regex.Split(cpuinfo, @"\n\s*\n")[0];
            var fields = new System.Collections.Generic.Dictionary<string, string>();
            foreach (string line in first.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            string[] keys = { "vendor_id", "model name", "cpu family", "model", "stepping" };
            if (!keys.Any(fields.ContainsKey))
            {
                return null;
            }
            return string.Join("|", keys.Select(k => fields.TryGetValue(k, out string v) ? v : ""));
        }

        private static string LinuxUuid()
        {
            return ReadText("/sys/class/dmi/id/product_uuid") ?? ReadText("/etc/machine-id");
        }
    }
}
