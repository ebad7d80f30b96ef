/*
 * Reads SMU power, current, temperature and clock metrics and the PM table through a native bridge
 * library called by P/Invoke. The constructor creates a native handle and asks whether the backend
 * is available. Every later read passes through CanUse, which requires that the instance is not
 * disposed, that availability was reported and that the handle is non-zero. The Try methods report
 * failure by returning false and mostly record a message in LastError, taken from their own text
 * or from the native error string. The PM table path runs version, size, refresh and copy in that
 * order, and RyzenPmTableDecoder works on the bytes it returns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public sealed class RyzenAdjSmuAccess : ISmuAccess, IDisposable
{
    /// <summary>
    /// Used by every DllImport below and to build the diagnostic path, so the file name and the
    /// import name cannot drift apart.
    /// </summary>
    private const string NativeLibraryName = "AmdSmuBridge.dll";

    /// <summary>
    /// Set once by Dispose; CanUse checks it so that no native call is made with a destroyed
    /// handle.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// True only when AmdSmu_Create gave a non-zero handle and AmdSmu_IsAvailable returned
    /// non-zero; Dispose clears it.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public string BackendName => "AmdSmuBridge / RyzenAdj";

    /// <summary>
    /// The metric helpers reset this to empty on success, but the table methods do not, so an older
    /// message can remain after a later successful table call.
    /// </summary>
    public string LastError { get; private set; } = string.Empty;

    /// <summary>
    /// Opaque native instance; zero means none exists, and no native getter is called while it is
    /// zero.
    /// </summary>
    private nint _handle = nint.Zero;

    public RyzenAdjSmuAccess()
    {
        // Initialize catches every exception, so construction does not fail when the library is
        // missing or mismatched; callers check IsAvailable and LastError afterwards.
        Initialize();
    }

    private void Initialize()
    {
        try
        {
            var bridgePath = Path.Combine(
                AppContext.BaseDirectory,
                NativeLibraryName);

            // These lines are written before the first native call, so they still appear when
            // loading the library fails.
            Console.WriteLine(
                $"[SMU-DIAG] Base directory: {AppContext.BaseDirectory}");
            Console.WriteLine(
                $"[SMU-DIAG] Bridge path: {bridgePath}");
            Console.WriteLine(
                $"[SMU-DIAG] Bridge exists: {File.Exists(bridgePath)}");

            if (File.Exists(bridgePath))
            {
                var info = new FileInfo(bridgePath);

                Console.WriteLine(
                    $"[SMU-DIAG] Bridge size: {info.Length} bytes");
            }

            // DllImport binds lazily, so the library is first loaded at this call; a missing file
            // or missing export surfaces here and is handled by the catch blocks below.
            _handle = Native.AmdSmu_Create();

            // Without a handle GetNativeLastError has nothing to query, so a fixed message is
            // stored and IsAvailable stays false.
            if (_handle == 0)
            {
                LastError = "AmdSmu_Create returned NULL.";
                return;
            }

            var available = Native.AmdSmu_IsAvailable(_handle);

            // The native side returns a C-style boolean, so any non-zero value counts as
            // available.
            IsAvailable = available != 0;

            if (!IsAvailable)
            {
                // The handle is not destroyed on this path, which keeps the native error text
                // readable now and leaves the freeing to Dispose.
                LastError = GetNativeLastError();
            }
        }
        catch (DllNotFoundException ex)
        {
            // The path is rebuilt because the try block's variable is out of scope here; the
            // message records whether the file itself was present when loading failed.
            var bridgePath = Path.Combine(
                AppContext.BaseDirectory,
                NativeLibraryName);

            LastError =
                $"Failed to load {NativeLibraryName}. " +
                $"Exists: {File.Exists(bridgePath)}. " +
                $"Path: {bridgePath}. " +
                $"Loader error: {ex.Message}";
        }
        catch (EntryPointNotFoundException ex)
        {
            // Raised when the loaded library lacks one of the exports called during setup.
            LastError =
                "AmdSmuBridge entry point missing: " + ex.Message;
        }
        catch (BadImageFormatException)
        {
            // Raised when the library's bitness differs from the running process.
            LastError =
                "AmdSmuBridge architecture does not match the application.";
        }
        catch (Exception ex)
        {
            LastError =
                "AmdSmuBridge initialization failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Formats the native uint as eight upper-case hex digits, for example 0x5D0009 becomes
    /// "005D0009", which is the form Decode's switch compares against. A version of 0 returns false
    /// without touching LastError.
    /// </summary>
    public bool TryGetTableVersion(out string tableVersion)
    {
        tableVersion = string.Empty;

        if (!CanUse())
        {
            return false;
        }

        try
        {
            var version = Native.AmdSmu_GetTableVersion(_handle);

            if (version == 0)
            {
                return false;
            }

            tableVersion =
                version.ToString(
                    "X8",
                    CultureInfo.InvariantCulture);

            return true;
        }
        catch (Exception ex)
        {
            LastError = "GetTableVersion failed: " + ex.Message;
            return false;
        }
    }

    public bool TryGetTableSize(out int tableSizeBytes)
    {
        tableSizeBytes = 0;

        if (!CanUse())
        {
            return false;
        }

        try
        {
            var size = Native.AmdSmu_GetTableSize(_handle);

            // Zero and anything above 1 << 20 (1,048,576 bytes) are rejected without setting
            // LastError; the cap also guarantees that the checked cast to int below cannot
            // overflow.
            if (size == nuint.Zero || size > 1 << 20)
            {
                return false;
            }

            tableSizeBytes = checked((int)size);
            return true;
        }
        catch (Exception ex)
        {
            LastError = "GetTableSize failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Refreshes the native table and then copies it into destination, reporting in bytesRead how
    /// many bytes the native side says it wrote; an empty destination fails at once.
    /// </summary>
    public unsafe bool TryReadPmTable(
        Span<byte> destination,
        out int bytesRead)
    {
        bytesRead = 0;

        if (!CanUse() || destination.Length == 0)
        {
            return false;
        }

        try
        {
            var refreshed =
                Native.AmdSmu_RefreshTable(_handle);

            // The copy is attempted only after a successful refresh; a zero result stops here with
            // the native error text.
            if (refreshed == 0)
            {
                LastError = GetNativeLastError();
                return false;
            }

            // Pinning keeps the GC from moving the buffer while native code writes to it; the
            // pointer is valid only inside this block.
            fixed (byte* pointer = &destination.GetPinnableReference())
            {
                nuint actual = 0;

                // destination.Length is passed as the capacity, and the native side writes the
                // actual byte count through the pointer to the local.
                var result =
                    Native.AmdSmu_CopyTable(
                        _handle,
                        pointer,
                        checked((nuint)destination.Length),
                        &actual);

                if (result == 0)
                {
                    LastError = GetNativeLastError();
                    return false;
                }

                // A count above int.MaxValue makes the checked cast throw OverflowException, which
                // the catch below reports as a read failure.
                bytesRead = checked((int)actual);
            }

            return true;
        }
        catch (Exception ex)
        {
            LastError = "PM Table read failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Chains version, size and read, then checks the count. For example, if the size is 2048 and
    /// the copy reports 1900, the buffer is trimmed to 1900 bytes and Size is 1900.
    /// </summary>
    public bool TryGetPmTable(
        out RyzenAdjPmTableInfo? table)
    {
        table = null;

        if (!CanUse())
        {
            return false;
        }

        if (!TryGetTableVersion(out var tableVersion))
        {
            return false;
        }

        if (!TryGetTableSize(out var tableSize))
        {
            return false;
        }

        if (tableSize <= 0 || tableSize > 1 << 20)
        {
            LastError =
                $"Invalid PM Table size: {tableSize} bytes.";

            return false;
        }

        var buffer = new byte[tableSize];

        if (!TryReadPmTable(buffer, out var bytesRead))
        {
            return false;
        }

        // A zero count is treated as failure even though the native copy returned success.
        if (bytesRead <= 0)
        {
            LastError =
                "PM Table read returned zero bytes.";

            return false;
        }

        // A count above the buffer length is rejected so that Size never claims more bytes than
        // RawData holds.
        if (bytesRead > buffer.Length)
        {
            LastError =
                $"PM Table returned invalid byte count: " +
                $"{bytesRead} > {buffer.Length}.";

            return false;
        }

        if (bytesRead != buffer.Length)
        {
            // Array.Resize allocates a new array holding the first bytesRead bytes, so
            // RawData.Length always equals Size.
            Array.Resize(ref buffer, bytesRead);
        }

        table = new RyzenAdjPmTableInfo
        {
            Version = tableVersion,
            Size = bytesRead,
            RawData = buffer
        };

        return true;
    }

    public bool TryDecodePmTable(
        out RyzenPmTableDecoded decoded)
    {
        // On failure decoded is left null despite its non-nullable type, so callers must check the
        // return value before using it.
        decoded = null!;

        if (!TryGetPmTable(out var table) ||
            table == null)
        {
            return false;
        }

        decoded = RyzenPmTableDecoder.Decode(table);
        return true;
    }

    /// <summary>
    /// Reinterprets the raw bytes as floats in the machine's byte order. Trailing bytes that do not
    /// fill a whole float are dropped, for example 10 bytes give 2 floats taken from the first 8
    /// bytes.
    /// </summary>
    public static float[] DecodePmTableAsFloats(
        RyzenAdjPmTableInfo table)
    {
        if (table == null)
        {
            throw new ArgumentNullException(nameof(table));
        }

        if (table.RawData.Length == 0)
        {
            return Array.Empty<float>();
        }

        // Integer division drops any remainder; 1 to 3 bytes give 0 floats, handled by the next
        // check.
        var floatCount = table.RawData.Length / sizeof(float);

        if (floatCount <= 0)
        {
            return Array.Empty<float>();
        }

        var values = new float[floatCount];

        // Buffer.BlockCopy counts in bytes, not elements, so the float count is multiplied back by
        // 4.
        Buffer.BlockCopy(
            table.RawData,
            0,
            values,
            0,
            floatCount * sizeof(float));

        return values;
    }

    /// <summary>
    /// Each scalar metric passes its native export to TryReadMetric as a delegate, so the gating,
    /// validation and error handling stay in one place.
    /// </summary>
    public bool TryGetStapmLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetStapmLimit,
            out value);

    public bool TryGetStapmValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetStapmValue,
            out value);

    public bool TryGetFastLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetFastLimit,
            out value);

    public bool TryGetFastValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetFastValue,
            out value);

    public bool TryGetSlowLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSlowLimit,
            out value);

    public bool TryGetSlowValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSlowValue,
            out value);

    public bool TryGetTdcLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetTdcLimit,
            out value);

    public bool TryGetTdcValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetTdcValue,
            out value);

    public bool TryGetSocTdcLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSocTdcLimit,
            out value);

    public bool TryGetSocTdcValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSocTdcValue,
            out value);

    public bool TryGetEdcLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetEdcLimit,
            out value);

    public bool TryGetEdcValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetEdcValue,
            out value);

    public bool TryGetSocEdcLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSocEdcLimit,
            out value);

    public bool TryGetSocEdcValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSocEdcValue,
            out value);

    public bool TryGetTctlLimit(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetTctlLimit,
            out value);

    public bool TryGetTctlValue(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetTctlValue,
            out value);

    public bool TryGetSocPower(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSocPower,
            out value);

    public bool TryGetSocVoltage(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSocVoltage,
            out value);

    public bool TryGetSocketPower(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetSocketPower,
            out value);

    public bool TryGetFclk(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetFclk,
            out value);

    public bool TryGetMemClock(out float value) =>
        TryReadMetric(
            Native.AmdSmu_GetMemClock,
            out value);

    /// <summary>
    /// The per-core wrappers reject negative core numbers in TryReadCoreMetric; no upper bound is
    /// checked here, so the native getter decides whether an index is valid.
    /// </summary>
    public bool TryGetCoreClock(int core, out float value) =>
        TryReadCoreMetric(
            Native.AmdSmu_GetCoreClock,
            core,
            out value);

    public bool TryGetCoreVoltage(int core, out float value) =>
        TryReadCoreMetric(
            Native.AmdSmu_GetCoreVoltage,
            core,
            out value);

    public bool TryGetCorePower(int core, out float value) =>
        TryReadCoreMetric(
            Native.AmdSmu_GetCorePower,
            core,
            out value);

    public bool TryGetCoreTemperature(int core, out float value) =>
        TryReadCoreMetric(
            Native.AmdSmu_GetCoreTemperature,
            core,
            out value);

    public bool TryReadRawRegister(uint address, out uint value)
    {
        value = 0;
        return false;
    }

    /// <summary>
    /// Fails when CanUse is false, when the native getter returns zero, or when the value is NaN or
    /// infinity; both of the latter store the native error text, and success clears LastError.
    /// </summary>
    private bool TryReadMetric(
        NativeMetricGetter getter,
        out float value)
    {
        value = 0;

        if (!CanUse())
        {
            return false;
        }

        try
        {
            var result =
                getter(
                    _handle,
                    out var nativeValue);

            if (result == 0 ||
                !IsValidMetric(nativeValue))
            {
                LastError = GetNativeLastError();
                return false;
            }

            value = nativeValue;
            LastError = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            LastError =
                "Metric read failed: " +
                ex.Message;

            return false;
        }
    }

    private bool TryReadCoreMetric(
        NativeCoreMetricGetter getter,
        int core,
        out float value)
    {
        value = 0;

        // A negative core returns false without setting LastError; because of this check the
        // checked cast to uint below cannot overflow.
        if (!CanUse() || core < 0)
        {
            return false;
        }

        try
        {
            var result =
                getter(
                    _handle,
                    checked((uint)core),
                    out var nativeValue);

            if (result == 0 ||
                !IsValidMetric(nativeValue))
            {
                LastError = GetNativeLastError();
                return false;
            }

            value = nativeValue;
            LastError = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            LastError =
                "Core metric read failed: " +
                ex.Message;

            return false;
        }
    }

    /// <summary>
    /// Only NaN and infinity are rejected; there is no range check, so negative or very large
    /// readings pass through.
    /// </summary>
    private static bool IsValidMetric(float value)
    {
        return
            !float.IsNaN(value) &&
            !float.IsInfinity(value);
    }

    /// <summary>
    /// Gate for every native read; all three conditions must hold, so a disposed instance or a
    /// failed setup always returns false before any native call.
    /// </summary>
    private bool CanUse()
    {
        return
            !_disposed &&
            IsAvailable &&
            _handle != nint.Zero;
    }

    /// <summary>
    /// Reads the native error as a null-terminated ANSI string; PtrToStringAnsi copies it into a
    /// managed string, and the native pointer is not freed here.
    /// </summary>
    private string GetNativeLastError()
    {
        if (_handle == 0)
        {
            return "Invalid native handle.";
        }

        var pointer =
            Native.AmdSmu_GetLastError(_handle);

        if (pointer == 0)
        {
            return "Unknown native error.";
        }

        return
            Marshal.PtrToStringAnsi(pointer) ??
            "Unknown native error.";
    }

    public void Dispose()
    {
        // Repeated calls do nothing; _disposed is set before the native destroy, so later Try
        // calls fail at CanUse even if destroy throws.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_handle != nint.Zero)
        {
            try
            {
                // Exceptions from the native destroy are swallowed so that disposal always
                // finishes clearing the handle and the availability flag.
                Native.AmdSmu_Destroy(_handle);
            }
            catch
            {
            }

            // With the handle zeroed, GetNativeLastError returns its fixed invalid-handle text
            // from now on.
            _handle = nint.Zero;
        }

        IsAvailable = false;

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// All imports use the cdecl calling convention, and each int result is read as non-zero
    /// success.
    /// </summary>
    private static class Native
    {
        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern nint AmdSmu_Create();

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern void AmdSmu_Destroy(
            nint handle);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_IsAvailable(
            nint handle);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern uint AmdSmu_GetTableVersion(
            nint handle);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint AmdSmu_GetTableSize(
            nint handle);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_RefreshTable(
            nint handle);

        /// <summary>
        /// Takes raw pointers, so the caller must keep destination pinned for the call;
        /// destinationSize is the capacity, and the written count comes back through bytesWritten.
        /// </summary>
        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int AmdSmu_CopyTable(
            nint handle,
            byte* destination,
            nuint destinationSize,
            nuint* bytesWritten);

        /// <summary>
        /// Returns a pointer to a null-terminated string owned by the native side, or zero.
        /// </summary>
        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern nint AmdSmu_GetLastError(
            nint handle);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetStapmLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetStapmValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetFastLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetFastValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSlowLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSlowValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetTdcLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetTdcValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSocTdcLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSocTdcValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetEdcLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetEdcValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSocEdcLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSocEdcValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetTctlLimit(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetTctlValue(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetCoreClock(
            nint handle,
            uint core,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetCoreVoltage(
            nint handle,
            uint core,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetCorePower(
            nint handle,
            uint core,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetCoreTemperature(
            nint handle,
            uint core,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSocPower(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSocVoltage(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetSocketPower(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetFclk(
            nint handle,
            out float value);

        [DllImport(
            NativeLibraryName,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern int AmdSmu_GetMemClock(
            nint handle,
            out float value);
    }

    /// <summary>
    /// Mirrors the shape of the native per-core getters so their method groups convert to it; the
    /// out float is marshalled as a pointer to a float.
    /// </summary>
    private delegate int NativeCoreMetricGetter(
        nint handle,
        uint core,
        out float value);

    /// <summary>
    /// Mirrors the shape of the native scalar getters so they can be passed to TryReadMetric.
    /// </summary>
    private delegate int NativeMetricGetter(
        nint handle,
        out float value);
}
