/*
 * Members that the code calls from newer .NET and that neither .NET Framework 4.8 nor Polyfill
 * has, written as C# 14 extension members. Each does what the newer API does.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

static class Net48
{
    extension(Environment)
    {
        /// <summary>Milliseconds from a monotonic clock, as a 64-bit count that does not wrap.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    extension(BigInteger value)
    {
        public byte[] ToByteArray(bool isUnsigned, bool isBigEndian)
        {
            byte[] b = value.ToByteArray();
            // The little-endian two's complement form ends with a 0 byte for a positive value whose
            // top bit is set; an unsigned form drops it.
            if (isUnsigned)
            {
                if (value.Sign < 0) throw new OverflowException("Wartość ujemna nie ma postaci bez znaku.");
                if (b.Length > 1 && b[^1] == 0) b = b[..^1];
            }
            if (isBigEndian) Array.Reverse(b);
            return b;
        }
    }

    extension(SymmetricAlgorithm alg)
    {
        public int EncryptEcb(byte[] plaintext, byte[] destination, PaddingMode paddingMode)
        {
            var (mode, padding) = (alg.Mode, alg.Padding);
            alg.Mode = CipherMode.ECB;
            alg.Padding = paddingMode;
            try
            {
                using ICryptoTransform t = alg.CreateEncryptor();
                byte[] r = t.TransformFinalBlock(plaintext, 0, plaintext.Length);
                r.CopyTo(destination, 0);
                return r.Length;
            }
            finally { (alg.Mode, alg.Padding) = (mode, padding); }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>The grey hint shown while the box is empty (EM_SETCUEBANNER); where the system has
        /// no such message, no hint is shown.</summary>
        public string PlaceholderText
        {
            set { try { SendMessage(box.Handle, 0x1501, (IntPtr)1, value); } catch { } }
        }
    }

    extension(Application)
    {
        /// <summary>On .NET Framework the DPI mode comes from app.config, not from code: false, as the
        /// newer API answers when the mode could not be set.</summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for a range of an array, such as a[1..^2].</summary>
    static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            T[] r = new T[length];
            Array.Copy(array, offset, r, 0, length);
            return r;
        }
    }
}
