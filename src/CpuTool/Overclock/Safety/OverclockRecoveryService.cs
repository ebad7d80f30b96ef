/*
 * Declares three choice enums for overclock conflicts and recovery. Each starts at None = 0, so a
 * default-initialized value reads as None.
 */
namespace CpuTool.Overclock.Safety;

internal enum OverclockConflictDecision {
  None = 0,
  KeepCurrentSettings = 1,
  KeepCurrentSettingsAndSuppressWarning = 2,
  RestoreDefaults = 3,
}

internal enum OverclockConflictType {
  None = 0,
  CoreClock = 1,
  MemoryClock = 2,
  Voltage = 3,
  Multiple = 4,
}

internal enum OverclockRecoveryDecision {
  None = 0,
  KeepCurrentSettings = 1,
  RestoreDefaultSettings = 2,
}
