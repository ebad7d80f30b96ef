using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works the socket out from the processor name, e.g. "AMD Ryzen 7 7800X3D" gives AM5 and
        /// "Intel(R) Core(TM) i7-12700K" gives LGA1700. Mobile parts (7840HS, 1165G7, 155H) are
        /// soldered to the board and give BGA. Names these rules do not cover give N/A.
        /// </summary>
        private static string GetCpuSocket(string name)
        {
            string lower = name.ToLowerInvariant();

            // Ryzen 1000 to 5000 series sit on AM4, 7000 series and later on AM5.
            Match ryzen = Regex.Match(lower, @"ryzen \d (?:pro )?(\d)\d{3}([a-z]*)");
            if (ryzen.Success)
            {
                if (IsMobileCpuSuffix(ryzen.Groups[2].Value, "hu"))
                    return "BGA";

                return ryzen.Groups[1].Value[0] >= '7' ? "AM5" : "AM4";
            }

            // Core Ultra 200 series desktop parts (265K, 245) use LGA1851; the 100 series is
            // mobile only.
            Match ultra = Regex.Match(lower, @"ultra \d (\d)\d{2}([a-z]*)");
            if (ultra.Success)
            {
                if (IsMobileCpuSuffix(ultra.Groups[2].Value, "huv") || ultra.Groups[1].Value != "2")
                    return "BGA";

                return "LGA1851";
            }

            // Core i: five digits carry a two-digit generation (12700 is 12th), four digits a
            // one-digit one (9700 is 9th). X parts are high-end desktop and are not covered.
            Match core = Regex.Match(lower, @"i\d-(\d{4,5})([a-z]*)");
            if (core.Success)
            {
                string suffix = core.Groups[2].Value;
                if (IsMobileCpuSuffix(suffix, "hugpym"))
                    return "BGA";

                if (suffix.StartsWith("x"))
                    return "N/A";

                string model = core.Groups[1].Value;
                int generation = int.Parse(model.Length == 5 ? model[..2] : model[..1]);

                return generation switch
                {
                    >= 12 and <= 14 => "LGA1700",
                    >= 10 => "LGA1200",
                    >= 6 => "LGA1151",
                    >= 4 => "LGA1150",
                    >= 2 => "LGA1155",
                    _ => "N/A"
                };
            }

            return "N/A";
        }

        /// <summary>
        /// The first letter after the model number marks a mobile part; which letters do so
        /// differs by family (a Ryzen 5600G is a desktop part, an Intel 1165G7 a mobile one).
        /// </summary>
        private static bool IsMobileCpuSuffix(string suffix, string mobileLetters) =>
            suffix.Length > 0 && mobileLetters.Contains(suffix[0]);

        /// <summary>
        /// Shows the result of CheckThrottle in the title of the CPU sensor card, which
        /// ClearSection keeps across refreshes: "CPU — THROTTLING" in red while the processor
        /// throttles, plain "CPU" otherwise.
        /// </summary>
        private void SetThrottling(bool throttling)
        {
            isThrottling = throttling;

            if (cpuSection?.Children.Count > 0 &&
                cpuSection.Children[0] is Grid header &&
                header.Children.OfType<TextBlock>().FirstOrDefault() is TextBlock title)
            {
                title.Text = throttling ? "CPU — THROTTLING" : "CPU";
                title.Foreground = throttling ? throttleBrightBrush : HdtTextBrush;
            }
        }

        /// <summary>
        /// Builds one row per logical processor in the core usage panel: a label holding the
        /// load and temperature runs, and a load bar. UpdateCpu fills them on every tick. Two
        /// threads share a temperature slot (UpdateCpu reads slot i / 2), so there is one slot per
        /// pair.
        /// </summary>
        private void InitCpuCores()
        {
            int count = Environment.ProcessorCount;

            cpuCounters = new PerformanceCounter[count];
            coreBars = new ProgressBar[count];
            coreLabels = new TextBlock[count];
            coreTempRuns = new Run[count];
            coreLoadRuns = new Run[count];
            coreTemps = new float[(count + 1) / 2];

            for (int i = 0; i < count; i++)
            {
                cpuCounters[i] = new PerformanceCounter("Processor", "% Processor Time", i.ToString());
                // A rate counter's first reading is always 0, so it is taken here.
                cpuCounters[i].NextValue();

                coreLoadRuns[i] = new Run();
                coreTempRuns[i] = new Run();

                coreLabels[i] = new TextBlock { FontSize = 12, Margin = new Thickness(0, 4, 0, 1) };
                coreLabels[i].SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");
                coreLabels[i].Inlines.Add(new Run($"Core {i} "));
                coreLabels[i].Inlines.Add(coreLoadRuns[i]);
                coreLabels[i].Inlines.Add(new Run(" "));
                coreLabels[i].Inlines.Add(coreTempRuns[i]);

                coreBars[i] = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, BorderThickness = new Thickness(0) };
                coreBars[i].SetResourceReference(Control.BackgroundProperty, "HdtGraphBrush");

                CoreUsagePanel.Children.Add(coreLabels[i]);
                CoreUsagePanel.Children.Add(coreBars[i]);
            }
        }

        /// <summary>
        /// Skins that have their own value colour override the load scale, as in
        /// GetTemperatureBrush. Otherwise colour steps up from green below 25 % to red at 90 % and
        /// above.
        /// </summary>
        private Brush GetCoreUsageBrush(double usage)
        {
            if (IsBlackNoirSkin)
                return HdtValueBrush;

            if (IsRainbowABCDSkin)
                return RainbowValueBrush;

            if (IsYellowChameleonSkin)
                return YellowChameleonValueBrush;

            if (usage < 25)
                return new SolidColorBrush(Color.FromRgb(0, 184, 0));

            if (usage < 50)
                return new SolidColorBrush(Color.FromRgb(201, 247, 52));

            if (usage < 75)
                return new SolidColorBrush(Color.FromRgb(247, 244, 52));

            if (usage < 90)
                return new SolidColorBrush(Color.FromRgb(247, 172, 52));

            return new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }
    }
}
