using System.Runtime.InteropServices;

namespace BelbeRex.Services;

internal static class ProcessMemoryOptimizer
{
    private const int ProcessPowerThrottling = 4;
    private const uint PowerThrottlingCurrentVersion = 1;
    private const uint PowerThrottlingExecutionSpeed = 1;
    private const int QuotaLimitsHardwsMinEnable = 1;
    private const int QuotaLimitsHardwsMaxDisable = 8;

    public static void Configure()
    {
        TryDisablePowerThrottling();
        TrySetWorkingSetLimits();
    }

    private static void TryDisablePowerThrottling()
    {
        try
        {
            // A zero StateMask with the execution-speed bit set in ControlMask opts the process
            // out of execution-speed throttling rather than into it.
            var info = new PowerThrottlingState
            {
                Version = PowerThrottlingCurrentVersion,
                ControlMask = PowerThrottlingExecutionSpeed,
                StateMask = 0
            };
            var size = Marshal.SizeOf<PowerThrottlingState>();
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(info, buffer, false);
                // The result is discarded; if the call fails, the process keeps its default
                // throttling behaviour.
                _ = SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, buffer, (uint)size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
        }
    }

    private static void TrySetWorkingSetLimits()
    {
        try
        {
            // A 96 MiB minimum is hard-enforced, while QuotaLimitsHardwsMaxDisable makes the 512
            // MiB maximum a soft limit the working set can exceed.
            _ = SetProcessWorkingSetSizeEx(GetCurrentProcess(),
                96 * 1024 * 1024,
                512 * 1024 * 1024,
                QuotaLimitsHardwsMinEnable | QuotaLimitsHardwsMaxDisable);
        }
        catch
        {
        }
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint hProcess, int processInformationClass, nint processInformation, uint processInformationSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSizeEx(nint hProcess, nint minimumWorkingSetSize, nint maximumWorkingSetSize, int flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }
}
