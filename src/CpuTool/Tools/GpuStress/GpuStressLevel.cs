/*
 * Four stress intensities, Low through Extreme, implicitly numbered 0 to 3.
 */
namespace CpuTool.Tools.GpuStress {
  public enum GpuStressLevel {
    Low,
    Medium,
    High,
    Extreme
  }
}
