namespace CpuTool.Overclock.OC.Nvidia;

/// <summary>
/// The raw V/F point indices the bridge can write. Its mismatch codes run from -200000 to -200127,
/// one per point, so points 0 to 127 are editable.
/// </summary>
public static class NvApiVfCurveCore {
  public const int MinEditablePointIndex = 0;
  public const int MaxEditablePointIndex = 127;

  public static IReadOnlySet<int> GetEditablePoints() =>
      Enumerable.Range(MinEditablePointIndex, MaxEditablePointIndex - MinEditablePointIndex + 1).ToHashSet();
}

/// <summary>
/// One target point for the curve. Its frequency plus offset is the absolute clock the point should
/// reach.
/// </summary>
public sealed record NvApiVfCurveLockRequest(NvApiVfPoint Target);

/// <summary>
/// The points to write, keyed by raw index in the driver curve, not by display order.
/// </summary>
public sealed class NvApiVfCurveApplyRequest {
  public Dictionary<int, NvApiVfCurveLockRequest> Locks { get; } = new();

  /// <summary>
  /// Refuses an empty request and any point outside the editable range, before the driver is
  /// called.
  /// </summary>
  internal bool TryValidate(out string failureReason) {
    failureReason = string.Empty;

    if (Locks.Count == 0) {
      failureReason = "No V/F points to apply.";
      return false;
    }

    var editable = NvApiVfCurveCore.GetEditablePoints();

    foreach (int rawIndex in Locks.Keys) {
      if (!editable.Contains(rawIndex)) {
        failureReason = $"V/F point #{rawIndex} is not editable.";
        return false;
      }
    }

    return true;
  }
}

/// <summary>
/// Applied: the curve read back after the write holds the target. SawStatus: the point could be
/// read back at all, so a point not applied was refused rather than unknown.
/// </summary>
public sealed record NvApiVfApplyEntry(bool Applied, bool SawStatus);

public sealed class NvApiVfApplyResult {
  public List<NvApiVfApplyEntry> Entries { get; } = new();

  /// <summary>
  /// Comma-separated raw indices that the driver curve does not hold; empty when none.
  /// </summary>
  public string MissingRawIndices { get; set; } = string.Empty;
}

/// <summary>
/// Whether the driver curve differs from stock after an apply; UnknownError when it could not be
/// read.
/// </summary>
public enum NvApiVfState {
  Stock,
  Locked,
  UnknownError,
}
