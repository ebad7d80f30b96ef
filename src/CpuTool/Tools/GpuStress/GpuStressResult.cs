/*
 * Carries one stress run's outcome to ShowSummary. The sensor dictionaries hold peak readings by
 * name and start empty.
 */
using System;
using System.Collections.Generic;

namespace CpuTool.Tools.GpuStress;

  public class GpuStressResult
  {
      public bool CancelledByUser { get; set; }

      public TimeSpan Duration { get; set; }

      public long TotalFrames { get; set; }

      public double AverageFps { get; set; }
      public double MaxFps { get; set; }

      public Dictionary<string, double>
          MaxGpuSensors { get; set; } = new();
      
      public Dictionary<string, double>
          MaxCpuSensors { get; set; } = new();

      /// <summary>
      /// Computed from CancelledByUser on every read.
      /// </summary>
      public string StatusText =>
          CancelledByUser
              ? "Gpu test cancelled by user"
              : "GPU test passed";
      
  }
