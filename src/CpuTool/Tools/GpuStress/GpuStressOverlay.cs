/*
 * Draws a transparent, non-activating window over an owner window, showing live stress-test
 * readings and later an end-of-run summary. The constructor copies the owner's position and size
 * and subscribes to its move, resize and close events, so the overlay follows the owner and closes
 * with it. UpdateOverlay and ShowSummary each rebuild one TextBlock from scratch out of colored
 * Runs added through AddLine. They name the GPU and CPU through WMI queries and pick each sensor's
 * unit from words in its key. GetOverlayText reads that block back as plain text, and a second
 * TextBlock at the bottom carries the ESC hint.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Management;

namespace CpuTool.Tools.GpuStress;

  public class GpuStressOverlay : Window
  {
      /// <summary>
      /// Holds every stats line. Both update methods clear and refill its Inlines, and
      /// GetOverlayText reads it back.
      /// </summary>
      private readonly TextBlock textBlock;
      /// <summary>
      /// Bottom-centre hint that sits outside the bordered panel; only ShowSummary changes its
      /// text.
      /// </summary>
      private readonly TextBlock escTextBlock;

      /// <summary>
      /// The owner's Width, Height, Left and Top are copied once here. Later changes reach the
      /// overlay only through the three owner handlers wired at the end of the constructor.
      /// </summary>
      public GpuStressOverlay(Window owner)
      {
          Owner = owner;

          // WPF allows AllowsTransparency only together with WindowStyle.None, so these two lines
          // must stay paired; with the transparent background, only the panel and the hint are
          // visible. ShowActivated and Focusable set to false keep keyboard focus on the owner
          // when the overlay appears.
          WindowStyle = WindowStyle.None;
          AllowsTransparency = true;
          Background = Brushes.Transparent;
          ShowInTaskbar = false;
          Topmost = true;
          ResizeMode = ResizeMode.NoResize;
          Focusable = false;
          ShowActivated = false;

          Width = owner.Width;
          Height = owner.Height;
          Left = owner.Left;
          Top = owner.Top;
          // Turns off WPF hit testing for the overlay's content, so its elements do not react to
          // the mouse.
          IsHitTestVisible = false;

          var root = new Grid
          {
              Background = Brushes.Transparent
          };

          // Top-left panel. Alpha 150 of 255 makes its black backing about 59% opaque, so the
          // scene stays partly visible behind the text.
          var panel = new Border
          {
              Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
              BorderBrush = new SolidColorBrush(Color.FromRgb(180, 35, 35)),
              BorderThickness = new Thickness(1),
              Padding = new Thickness(10),
              Margin = new Thickness(12),
              HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
              VerticalAlignment = System.Windows.VerticalAlignment.Top
          };

          // This title only lasts until the first call to UpdateOverlay or ShowSummary replaces
          // it.
          textBlock = new TextBlock
          {
              Foreground = Brushes.Lime,
              FontFamily = new FontFamily("Consolas"),
              FontSize = 13,
              FontWeight = FontWeights.Bold,
              Text = "GPU STRESS TEST"
          };

          panel.Child = textBlock;
          root.Children.Add(panel);

          // Текст ESC по центру внизу
          escTextBlock = new TextBlock
          {
              Text = "Press ESC to stop test",
              Foreground = Brushes.White,
              FontFamily = new FontFamily("Consolas"),
              FontSize = 20,
              FontWeight = FontWeights.Bold,
              HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
              VerticalAlignment = System.Windows.VerticalAlignment.Bottom,   // самый низ
              Margin = new Thickness(0,0,0,18)
          };

          // Добавляем в Grid
          root.Children.Add(escTextBlock);

          Content = root;

          // These handlers keep the overlay aligned with the owner after construction, and closing
          // the owner closes the overlay as well.
          owner.LocationChanged += Owner_LocationChanged;
          owner.SizeChanged += Owner_SizeChanged;
          owner.Closed += Owner_Closed;
          // SourceInitialized is raised once the native window handle exists, which is the
          // earliest point at which this window can be handed to MakeClickThrough.
          SourceInitialized += (s, e) => GpuBenchmarkOverlay.MakeClickThrough(this);
      }

      /// <summary>
      /// A TextRange from ContentStart to ContentEnd returns the block's content as plain text,
      /// dropping colors and sizes.
      /// </summary>
      public string GetOverlayText()
      {
          return new TextRange(
              textBlock.ContentStart,
              textBlock.ContentEnd).Text;
      }
      
      /// <summary>
      /// Picks a unit by case-sensitive substring match on the key, testing Temp, Load, Power,
      /// Clock and Fan in that order, and the first hit wins. So "Fan Load" gets % rather than RPM,
      /// ("GPU Temp", 65.27) gives "65.3 °C", and a key with none of these words gets only the
      /// number.
      /// </summary>
      private string FormatSensorValue(string name, double value)
      {
          if (name.Contains("Temp"))
          {
              return $"{value:0.0} °C";
          }

          if (name.Contains("Load"))
          {
              return $"{value:0.0} %";
          }

          if (name.Contains("Power"))
          {
              return $"{value:0.0} W";
          }

          if (name.Contains("Clock"))
          {
              return $"{value:0.0} MHz";
          }

          if (name.Contains("Fan"))
          {
              return $"{value:0.0} RPM";
          }

          return $"{value:0.0}";
      }
      /// <summary>
      /// Appends one colored Run followed by a LineBreak, so each call produces exactly one line.
      /// Lines keep piling up until a caller clears Inlines.
      /// </summary>
      private void AddLine(string text, Brush color, double size = 18, bool bold = false)
      {
          var run = new Run(text)
          {
              Foreground = color,
              FontSize = size,
              FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
          };

          textBlock.Inlines.Add(run);

          textBlock.Inlines.Add(new LineBreak());
      }

      /// <summary>
      /// Each call replaces the whole text with a snapshot of the run. The GPU and CPU blocks get
      /// one line per dictionary entry, in the dictionary's enumeration order.
      /// </summary>
      public void UpdateOverlay(
          GpuStressLevel level,
          int width,
          int height,
          TimeSpan elapsed,
          int durationSeconds,
          double fps,
          long totalFrames,
          Dictionary<string, double> gpuSensors,
          Dictionary<string, double> cpuSensors)
      {
          // A negative duration means no time limit and is shown as ∞; a duration of 300 is shown
          // as 300s.
          string duration =
              durationSeconds < 0
                  ? "∞"
                  : $"{durationSeconds}s";

          // Both names come from fresh WMI queries, so that cost is paid on every refresh.
          string gpuName = GetGpuName();
          string cpuName = GetCpuName();

          // Clearing both leaves the block empty, so the AddLine calls below build the text anew
          // instead of adding to the previous snapshot.
          textBlock.Text = "";
          textBlock.Inlines.Clear();

          // TITLE
          AddLine(
              "GPU STRESS TEST",
              Brushes.LimeGreen,
              16,
              true);

          // BASIC INFO
          AddLine(
              $"Resolution: {width}x{height}",
              Brushes.White,
              13);

          AddLine(
              $"Level: {level}",
              Brushes.White,
              13);

          // hh is only the hours part of the TimeSpan, so days are not shown; 25 hours elapsed
          // displays as 01:00:00.
          AddLine(
              $"Time: {elapsed:hh\\:mm\\:ss} / {duration}",
              Brushes.White,
              13);

          AddLine(
              $"FPS: {fps:0.0}",
              Brushes.Gold,
              13,
              true);

          // N0 adds group separators and no decimals according to the current culture, for example
          // 1234567 becomes 1,234,567 under en-US.
          AddLine(
              $"Total Frames: {totalFrames:N0}",
              Brushes.Gold,
              13,
              true);

          // This LineBreak follows the one AddLine already added, which leaves a blank line
          // between sections.
          textBlock.Inlines.Add(new LineBreak());

          // GPU
          AddLine(
              gpuName,
              GetVendorBrush(gpuName),
              13,
              true);

          foreach (var item in gpuSensors)
          {
              AddLine(
                  $"{item.Key}: {FormatSensorValue(item.Key, item.Value)}",
                  Brushes.White,
                  13);
          }

          textBlock.Inlines.Add(new LineBreak());

          // CPU
          AddLine(
              cpuName,
              GetVendorBrush(cpuName),
              13,
              true);

          foreach (var item in cpuSensors)
          {
              AddLine(
                  $"{item.Key}: {FormatSensorValue(item.Key, item.Value)}",
                  Brushes.White,
                  13);
          }
      }

      /// <summary>
      /// Refits the overlay to the owner's rendered size and position first. It then rebuilds the
      /// text from the maxima in result instead of live readings.
      /// </summary>
      public void ShowSummary(GpuStressResult result)
      {
          // Всегда растягиваем overlay по размеру owner
          Width = Owner.ActualWidth;
          Height = Owner.ActualHeight;
          Left = Owner.Left;
          Top = Owner.Top;

          textBlock.Text = "";
          textBlock.Inlines.Clear();

          // These defaults only affect text outside a Run, because every AddLine line sets its own
          // color and size.
          textBlock.Foreground = Brushes.White;
          textBlock.FontSize = 18;

          string gpuName = GetGpuName();
          string cpuName = GetCpuName();

          // Заголовок в зависимости от отмены
          if (result.CancelledByUser)
          {
              // Only CancelledByUser selects the heading; any other result is reported as passed.
              AddLine("Test canceled by user", Brushes.OrangeRed, 24, true);
          }
          else
          {
              AddLine("GPU Stress test PASSED", Brushes.LimeGreen, 24, true);
          }

          AddLine(
              $"Duration: {result.Duration:hh\\:mm\\:ss}",
              Brushes.White,
              18,
              true);

          textBlock.Inlines.Add(new LineBreak());

          AddLine($"Total Frames: {result.TotalFrames}", Brushes.Gold, 18, true);
          AddLine($"AVG FPS: {result.AverageFps:0.0}", Brushes.Gold, 18, true);
          AddLine($"MAX FPS: {result.MaxFps:0.0}", Brushes.Gold, 18, true);

          textBlock.Inlines.Add(new LineBreak());

          // GPU info
          AddLine(gpuName, GetVendorBrush(gpuName), 18, true);

          foreach (var item in result.MaxGpuSensors)
          {
              AddLine(
                  $"{item.Key}: {FormatSensorValue(item.Key, item.Value)}",
                  Brushes.White,
                  16);
          }

          textBlock.Inlines.Add(new LineBreak());

          // CPU info
          AddLine(cpuName, GetVendorBrush(cpuName), 18, true);

          foreach (var item in result.MaxCpuSensors)
          {
              AddLine(
                  $"{item.Key}: {FormatSensorValue(item.Key, item.Value)}",
                  Brushes.White,
                  16);
          }

          // ESC info
          escTextBlock.Text = "Press ESC to close";

          textBlock.Inlines.Add(new LineBreak());
          textBlock.Inlines.Add(new LineBreak());
          
          // Copy summary info
          AddLine("SELECT CTRL+C TO COPY SUMMARY", Brushes.DarkOrange, 14, true);
      }
      
      /// <summary>
      /// Returns the Name of the first Win32_VideoController that WMI reports, ignoring any further
      /// adapters. No result, a null Name or any exception gives "Unknown GPU".
      /// </summary>
      private string GetGpuName()
      {
          try
          {
              using (var searcher = new ManagementObjectSearcher(
                  "SELECT Name FROM Win32_VideoController"))
              {
                  foreach (ManagementObject obj in searcher.Get())
                  {
                      return obj["Name"]?.ToString() ?? "Unknown GPU";
                  }
              }
          }
          catch
          {
          }

          return "Unknown GPU";
      }
      
      /// <summary>
      /// Same pattern over Win32_Processor: the first processor's Name, or "Unknown CPU" when there
      /// is none, the Name is null or the query throws.
      /// </summary>
      private string GetCpuName()
      {
          try
          {
              using (var searcher =
                  new ManagementObjectSearcher(
                      "SELECT Name FROM Win32_Processor"))
              {
                  foreach (ManagementObject obj in searcher.Get())
                  {
                      return obj["Name"]?.ToString()
                             ?? "Unknown CPU";
                  }
              }
          }
          catch
          {
          }

          return "Unknown CPU";
      }
      
      /// <summary>
      /// Lower-cases the name and matches vendor words as substrings. The groups are checked in the
      /// order NVIDIA, AMD, Intel, and the first hit wins, so a name containing both "radeon" and
      /// "intel" gets OrangeRed. No match gives MediumPurple, which is also what the "Unknown GPU"
      /// and "Unknown CPU" fallbacks get.
      /// </summary>
      private Brush GetVendorBrush(string name)
      {
          string lower = name.ToLower();

          if (lower.Contains("nvidia") ||
              lower.Contains("geforce"))
          {
              return Brushes.LimeGreen;
          }

          if (lower.Contains("amd") ||
              lower.Contains("ati") ||
              lower.Contains("vega") ||
              lower.Contains("radeon") ||
              lower.Contains("ryzen"))
          {
              return Brushes.OrangeRed;
          }

          if (lower.Contains("intel") ||
              lower.Contains("arc"))
          {
              return Brushes.DeepSkyBlue;
          }

          return Brushes.MediumPurple;
      }

      private void Owner_LocationChanged(object? sender, EventArgs e)
      {
          Left = Owner.Left;
          Top = Owner.Top;
      }

      /// <summary>
      /// Uses the owner's rendered ActualWidth and ActualHeight, as ShowSummary does.
      /// </summary>
      private void Owner_SizeChanged(object sender,
                                     SizeChangedEventArgs e)
      {
          Width = Owner.ActualWidth;
          Height = Owner.ActualHeight;
      }

      /// <summary>
      /// Closing the owner takes the overlay with it.
      /// </summary>
      private void Owner_Closed(object? sender, EventArgs e)
      {
          Close();
      }
  }
