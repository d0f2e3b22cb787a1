// Substituto de GC.GetGCMemoryInfo().TotalAvailableMemoryBytes (.NET Core 3+): o .NET Framework 4.8 e o Mono não o têm.
// Só no build net48 da janela (003). A memória física total: no Windows pela GlobalMemoryStatusEx, fora dele pela
// linha MemTotal de /proc/meminfo; sem nenhum dos dois, zero (o "sem medição" de quem pergunta).
using System.IO;
using System.Runtime.InteropServices;

namespace System;

internal readonly struct GCMemoryInfo
{
    internal GCMemoryInfo(long total) => TotalAvailableMemoryBytes = total;

    public long TotalAvailableMemoryBytes { get; }
}

internal static class MemoriaDoSistema
{
    extension(GC)
    {
        public static GCMemoryInfo GetGCMemoryInfo() => new(MemoriaFisica());
    }

    private static long MemoriaFisica()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            var estado = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref estado) ? (long)estado.ullTotalPhys : 0;
        }

        try
        {
            foreach (var linha in File.ReadLines("/proc/meminfo"))
            {
                if (!linha.StartsWith("MemTotal:", StringComparison.Ordinal)) continue;
                var partes = linha.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return partes.Length >= 2 && long.TryParse(partes[1], out var kb) ? kb * 1024 : 0;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX estado);
}
