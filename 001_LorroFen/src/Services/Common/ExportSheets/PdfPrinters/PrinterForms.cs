using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LorroFen.Services.Common.ExportSheets.PdfPrinters
{
    /// <summary>
    /// Reads and extends the printer driver's form (paper size) list through the Win32
    /// spooler API.
    /// </summary>
    /// <remarks>
    /// PDF writer drivers ignore the paper size requested through `System.Drawing`
    /// (`PrinterSettings.DefaultPageSettings.PaperSize`) — it always falls back to their
    /// own default, usually A4. Assigning the PDF page size to the printer's `Form` name
    /// is the only channel they honour reliably, so a sheet whose exact size is missing
    /// from the driver's form list gets one silently added (`AddForm`).
    /// </remarks>
    public static class PrinterForms
    {
        /// <summary>
        /// Millimetre slack when matching sizes, absorbing rounding between driver forms and sheet
        /// sizes, e.g. 841×594 matches an 841×600 form.
        /// </summary>
        private const int Tolerance = 8;
        /// <summary>
        /// PRINTER_ACCESS_USE suffices for reading forms; AddForm also opens with it, so some
        /// drivers may refuse the add.
        /// </summary>
        private const int PrinterAccessUse = 0x00000008;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PrinterDefaults
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RectL
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinter",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(
            [MarshalAs(UnmanagedType.LPTStr)] string printerName, out IntPtr phPrinter, ref PrinterDefaults pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr phPrinter);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FormInfo1
        {
            public uint Flags;
            [MarshalAs(UnmanagedType.LPTStr)] public string pName;
            public SizeL Size;
            public RectL ImageableArea;
        }

        [DllImport("winspool.Drv", EntryPoint = "AddFormW", ExactSpelling = true,
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool AddForm(IntPtr phPrinter, int level, ref FormInfo1 form);

        [DllImport("winspool.Drv", EntryPoint = "DeleteForm",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteForm(
            IntPtr phPrinter, [MarshalAs(UnmanagedType.LPTStr)] string pName);

        [DllImport("winspool.Drv", EntryPoint = "EnumFormsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumForms(IntPtr hPrinter, int level, IntPtr pForm, int cbBuf,
            out int pcbNeeded, out int pcReturned);

        /// <summary>
        /// All form (paper size) names the printer's driver currently offers, with
        /// their sizes in whole millimetres.
        /// </summary>
        public static List<PrinterPaperSize> GetPaperSizes(string printerName)
        {
            var result = new List<PrinterPaperSize>();
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return result;
            }

            var defaults = new PrinterDefaults { pDatatype = null, pDevMode = IntPtr.Zero, DesiredAccess = PrinterAccessUse };
            if (!OpenPrinter(printerName, out var printerHandle, ref defaults))
            {
                return result;
            }

            try
            {
                // First call with an empty buffer only asks for the needed byte count; its false
                // return is expected.
                EnumForms(printerHandle, 1, IntPtr.Zero, 0, out var needed, out _);
                if (needed <= 0)
                {
                    return result;
                }

                var buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    // The buffer holds the structs followed by the strings they point to, so it
                    // must stay allocated until every struct has been marshalled.
                    if (!EnumForms(printerHandle, 1, buffer, needed, out _, out var returned))
                    {
                        return result;
                    }

                    var itemSize = Marshal.SizeOf<FormInfo1>();
                    for (var i = 0; i < returned; i++)
                    {
                        var form = Marshal.PtrToStructure<FormInfo1>(IntPtr.Add(buffer, i * itemSize));

                        // Sizes arrive in thousandths of millimetres.
                        var widthMm = (int)Math.Round(form.Size.width / 1000.0);
                        // Rounded to whole mm, e.g. 210000 becomes 210; forms that round to zero
                        // or are unnamed are skipped.
                        var heightMm = (int)Math.Round(form.Size.height / 1000.0);
                        if (!string.IsNullOrEmpty(form.pName) && widthMm > 0 && heightMm > 0)
                        {
                            result.Add(new PrinterPaperSize(form.pName, widthMm, heightMm));
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                ClosePrinter(printerHandle);
            }

            return result;
        }

        /// <summary>
        /// The form whose size matches the sheet, comparing the longer/shorter sides so
        /// landscape and portrait forms count as the same size. <c>null</c> when the
        /// driver has no form of that size.
        /// </summary>
        public static PrinterPaperSize Match(
            IEnumerable<PrinterPaperSize> sizes, int widthMm, int heightMm)
        {
            var sheetLong = Math.Max(widthMm, heightMm);
            var sheetShort = Math.Min(widthMm, heightMm);

            // Returns the first form within tolerance in driver order, not the closest one.
            return sizes.FirstOrDefault(s =>
            {
                var formLong = Math.Max(s.WidthMm, s.HeightMm);
                var formShort = Math.Min(s.WidthMm, s.HeightMm);
                return Math.Abs(formLong - sheetLong) <= Tolerance
                    && Math.Abs(formShort - sheetShort) <= Tolerance;
            });
        }

        /// <summary>
        /// Registers a new form with the printer's driver, replacing a form of the same
        /// name. Throws <c>InvalidOperationException</c> when the driver refuses — usable
        /// naming is the caller's job.
        /// </summary>
        public static void AddForm(string printerName, string formName, int widthMm, int heightMm)
        {
            var defaults = new PrinterDefaults { pDatatype = null, pDevMode = IntPtr.Zero, DesiredAccess = PrinterAccessUse };
            if (!OpenPrinter(printerName, out var printerHandle, ref defaults))
            {
                throw new InvalidOperationException(
                    $"Не удалось открыть принтер \"{printerName}\" для добавления формата.");
            }

            try
            {
                // Deleting first turns AddForm into a replace; a failure here, including for a
                // missing form, is ignored.
                DeleteForm(printerHandle, formName); // ignore the result: absent is fine

                var info = new FormInfo1
                {
                    Flags = 0,
                    pName = formName,
                    Size = new SizeL { width = widthMm * 1000, height = heightMm * 1000 },
                    ImageableArea = new RectL { left = 0, top = 0, right = widthMm * 1000, bottom = heightMm * 1000 }
                };

                if (!AddForm(printerHandle, 1, ref info))
                {
                    throw new InvalidOperationException(
                        $"Не удалось добавить формат \"{formName}\" в принтер \"{printerName}\" " +
                        $"(код {Marshal.GetLastWin32Error()}).");
                }
            }
            finally
            {
                ClosePrinter(printerHandle);
            }
        }

        private struct SizeL
        {
            public int width;
            public int height;
        }
    }

    public sealed class PrinterPaperSize
    {
        public PrinterPaperSize(string name, int widthMm, int heightMm)
        {
            Name = name;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public string Name { get; }
        public int WidthMm { get; }
        public int HeightMm { get; }
    }
}
