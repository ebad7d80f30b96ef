using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// PCI configuration and MSR access through the WinRing0 (OpenLibSys) DLL and its kernel driver,
/// which are not part of this project. Windows only. It never throws: where the DLL or driver
/// cannot be loaded, IsAvailable is false and every read returns false.
/// </summary>
public sealed class WinRing0PciAccess : IPciAccess, IDisposable
{
    private const string NativeLibraryName = "WinRing0x64.dll";

    private bool _initialized;

    public bool IsAvailable => _initialized;
    public string BackendName { get; }

    public WinRing0PciAccess()
    {
        if (!OperatingSystem.IsWindows())
        {
            BackendName = "WinRing0 - Windows only";
            return;
        }

        try
        {
            // GetDllStatus is 0 (OLS_DLL_NO_ERROR) once the driver is loaded.
            _initialized = Native.InitializeOls() && Native.GetDllStatus() == 0;
            BackendName = _initialized ? "WinRing0" : "WinRing0 - driver not loaded";
        }
        catch (Exception ex)
        {
            _initialized = false;
            BackendName = "WinRing0 initialization failed: " + ex.Message;
        }
    }

    public bool TryReadConfigDword(byte bus, byte device, byte function, ushort register, out uint value)
    {
        value = 0;

        try
        {
            return _initialized &&
                   Native.ReadPciConfigDwordEx(PciAddress(bus, device, function), register, out value);
        }
        catch
        {
            return false;
        }
    }

    public bool TryWriteConfigDword(byte bus, byte device, byte function, ushort register, uint value)
    {
        try
        {
            return _initialized &&
                   Native.WritePciConfigDwordEx(PciAddress(bus, device, function), register, value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads an MSR while the current thread is pinned to the given logical processor.
    /// </summary>
    public bool TryReadOnLogicalProcessor(uint msr, int logicalProcessor, out uint eax, out uint edx)
    {
        uint low = 0;
        uint high = 0;
        bool read = false;

        eax = 0;
        edx = 0;

        if (!_initialized)
        {
            return false;
        }

        try
        {
            if (!ThreadAffinityHelper.TryRunOnLogicalProcessor(
                    logicalProcessor,
                    () => read = Native.Rdmsr(msr, out low, out high)))
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        eax = low;
        edx = high;
        return read;
    }

    /// <summary>Bus in bits 15:8, device in 7:3, function in 2:0.</summary>
    private static uint PciAddress(byte bus, byte device, byte function) =>
        ((uint)bus << 8) | ((uint)(device & 0x1F) << 3) | (uint)(function & 0x7);

    public void Dispose()
    {
        if (!_initialized)
        {
            return;
        }

        _initialized = false;

        try
        {
            Native.DeinitializeOls();
        }
        catch
        {
        }
    }

    private static class Native
    {
        [DllImport(NativeLibraryName)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InitializeOls();

        [DllImport(NativeLibraryName)]
        public static extern void DeinitializeOls();

        [DllImport(NativeLibraryName)]
        public static extern uint GetDllStatus();

        [DllImport(NativeLibraryName)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReadPciConfigDwordEx(uint pciAddress, uint regAddress, out uint value);

        [DllImport(NativeLibraryName)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WritePciConfigDwordEx(uint pciAddress, uint regAddress, uint value);

        [DllImport(NativeLibraryName)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool Rdmsr(uint index, out uint eax, out uint edx);
    }
}
