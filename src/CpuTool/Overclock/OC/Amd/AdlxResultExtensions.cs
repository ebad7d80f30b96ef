/*
 * Sorts ADLX result codes into success or failure and turns each code into a readable message for
 * display.
 */
namespace CpuTool.Overclock.OC.Amd;

/// <summary>
/// ADLX counts "already enabled" and "already initialized" as success, as it does Ok; every other
/// code, including one outside the enum, is a failure.
/// </summary>
internal static class AdlxResultExtensions {
  internal static bool IsSuccess(this AdlxResult result) =>
      result is AdlxResult.Ok or AdlxResult.AlreadyEnabled or AdlxResult.AlreadyInitialized;

  /// <summary>
  /// This is the exact complement of IsSuccess, so the two can never both be true or both be false
  /// for one code.
  /// </summary>
  internal static bool IsFailure(this AdlxResult result) => !result.IsSuccess();

  /// <summary>
  /// Each named code maps to a fixed sentence. A value that matches no arm prints its number, as in
  /// "Unknown ADLX result (n).", so callers always get some text.
  /// </summary>
  internal static string GetDescription(this AdlxResult result) => result switch {
    AdlxResult.Ok => "The operation succeeded.",
    AdlxResult.AlreadyEnabled => "The feature is already enabled.",
    AdlxResult.AlreadyInitialized => "ADLX is already initialized.",
    AdlxResult.Fail => "The operation failed.",
    AdlxResult.InvalidArguments => "Invalid arguments were passed to ADLX.",
    AdlxResult.BadVersion => "The ADLX version does not match the driver.",
    AdlxResult.UnknownInterface => "The ADLX interface is not known to this driver.",
    AdlxResult.Terminated => "ADLX has been terminated.",
    AdlxResult.AdlInitializationError => "The AMD display library could not be initialized.",
    AdlxResult.NotFound => "The requested item was not found.",
    AdlxResult.InvalidObject => "The ADLX object is not valid.",
    AdlxResult.OrphanObjects => "ADLX objects were left unreleased.",
    AdlxResult.NotSupported => "The operation is not supported by this AMD GPU or driver.",
    AdlxResult.PendingOperation => "Another operation is still pending.",
    AdlxResult.GpuInactive => "The AMD GPU is inactive.",
    AdlxResult.GpuInUse => "The AMD GPU is in use by another application.",
    AdlxResult.TimeoutOperation => "The ADLX operation timed out.",
    AdlxResult.NotActive => "The feature is not active.",
    AdlxResult.ResetNeeded => "A driver reset is needed before this change takes effect.",
    _ => $"Unknown ADLX result ({(int)result})."
  };
}
