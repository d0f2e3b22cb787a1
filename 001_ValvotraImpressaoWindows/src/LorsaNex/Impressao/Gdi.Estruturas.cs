using System.Runtime.InteropServices;

namespace LorsaNex.Impressao;

/// <summary>
/// As estruturas do spooler e do GDI que o executor lê e escreve: as mesmas no Windows
/// (<c>Gdi.cs</c>) e no substituto de fora dele (<c>stubs/Impressao/Gdi.cs</c>).
/// </summary>
internal static partial class Gdi
{
    /// <summary><c>DEVMODEW</c>: 32 WCHAR do nome (64 bytes) e 4 WORDs antes de <c>dmFields</c>.</summary>
    internal const int DevModeOffsetDmFields = 72;

    /// <summary><c>dmCopies</c>, depois de orientação, papel, comprimento, largura e escala.</summary>
    internal const int DevModeOffsetDmCopies = 86;

    /// <summary><c>PRINTER_INFO_2W</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PrinterInfo2
    {
        /// <summary>
        /// The field order and widths must match PRINTER_INFO_2W exactly. Enumerar steps through
        /// the buffer by Marshal.SizeOf of this struct, so a wrong field misreads every entry after
        /// the first.
        /// </summary>
        public IntPtr PServerName;
        public IntPtr PPrinterName;
        public IntPtr PShareName;
        public IntPtr PPortName;
        public IntPtr PDriverName;
        public IntPtr PComment;
        public IntPtr PLocation;
        public IntPtr PDevMode;
        public IntPtr PSepFile;
        public IntPtr PPrintProcessor;
        public IntPtr PDatatype;
        public IntPtr PParameters;
        public IntPtr PSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint CJobs;
        public uint AveragePpm;
    }

    /// <summary><c>DOCINFOW</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DocInfo
    {
        /// <summary>
        /// This must hold the struct size before StartDoc.
        /// </summary>
        public int CbSize;
        public IntPtr LpszDocName;
        public IntPtr LpszOutput;
        public IntPtr LpszDatatype;
        public uint FwType;
    }

    /// <summary><c>BITMAPINFOHEADER</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BitmapInfoHeader
    {
        public uint BiSize;
        public int BiWidth;
        public int BiHeight;
        public ushort BiPlanes;
        public ushort BiBitCount;
        public uint BiCompression;
        public uint BiSizeImage;
        public int BiXPelsPerMeter;
        public int BiYPelsPerMeter;
        public uint BiClrUsed;
        public uint BiClrImportant;
    }
}
