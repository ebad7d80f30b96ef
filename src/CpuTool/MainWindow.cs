/*
 * Builds the main window's small modal dialogs in code (trademarks and credits, project support,
 * license), opens hyperlinks through the shell, and provides helpers for the hardware-sensor view.
 * Each dialog is a borderless, transparent window owned by this window. Its colours come from
 * dynamic resource references, and it closes on its button or on Escape. ShowDialog blocks the
 * caller until the dialog closes. On the hardware side, ClearSection empties a sensor panel and
 * drops cached values from sensorValues, EnumerateSensorsRecursive flattens a hardware tree
 * through EnumerateHardwareRecursive, and RefreshAllHardware runs fullHardwareUpdateVisitor over
 * computer once computer exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Documents;
using LibreHardwareMonitor.Hardware;
using System.Numerics;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the credits dialog entirely in code each time it is clicked, so no window
        /// instance is kept between openings.
        /// </summary>
        private void TrademarksCredits_Click(object sender, RoutedEventArgs e)
        {
            // The text uses plain \n breaks, and doubled breaks give the blank lines between
            // blocks, because it is shown in a single wrapping TextBlock.
            string tekst =

            "TRADEMARKS & CREDITS\n\n" +

            "HDTeX (Valrara Diagnostic Tool eXtreme) is an independent hardware\n" +
            "monitoring, diagnostics, benchmarking and GPU tuning application.\n\n" +

            "TRADEMARKS\n\n" +

            "Intel, Intel Core, Pentium, Celeron, Xeon and other Intel\n" +
            "product names are trademarks or registered trademarks of\n" +
            "Intel Corporation.\n\n" +

            "AMD, Ryzen, Radeon and other AMD product names are\n" +
            "trademarks or registered trademarks of Advanced Micro\n" +
            "Devices, Inc.\n\n" +

            "NVIDIA, GeForce and related product names are trademarks\n" +
            "or registered trademarks of NVIDIA Corporation.\n\n" +

            "Microsoft, Windows and DirectX are trademarks or\n" +
            "registered trademarks of Microsoft Corporation.\n\n" +

            "All other product names, trademarks and registered\n" +
            "trademarks are the property of their respective owners.\n\n" +

            "CREDITS\n\n" +

            "LibreHardwareMonitor\n" +
            "Used for hardware monitoring and sensor access.\n\n" +

            "NVIDIA NVAPI\n" +
            "Used for supported NVIDIA GPU configuration, monitoring\n" +
            "and tuning functionality.\n\n" +

            "NVIDIA Management Library (NVML)\n" +
            "Used for supported NVIDIA GPU monitoring and control\n" +
            "functionality.\n\n" +

            "AMD ADLX SDK\n" +
            "Used for supported AMD Radeon GPU monitoring, tuning\n" +
            "and fan control functionality.\n\n" +

            "Vortice.Windows\n" +
            "Used for Direct3D-based graphics functionality in\n" +
            "benchmark and stress test components.\n\n" +

            "OpenAI ChatGPT\n" +
            "Used as a development assistance tool during parts of the\n" +
            "design and development process.\n\n" +

            "DISCLAIMER\n\n" +

            "HDTeX is an independent project and is not affiliated with,\n" +
            "endorsed by, sponsored by or associated with Intel, AMD,\n" +
            "NVIDIA, Microsoft, OpenAI or any other hardware or software\n" +
            "manufacturer.\n\n" +

            "All third-party trademarks, APIs, SDKs and libraries remain\n" +
            "the property of their respective owners.";

            // Created before the window so it can be styled first; its Click handler is attached
            // later, once win exists for the lambda to capture. FindResource throws if
            // GrayButtonStyle is not in scope.
            Button closeButton = new()
            {
                Content = "CLOSE",
                Width = 120,
                Height = 34,
                Margin = new Thickness(0, 14, 0, 0),
                FontWeight = FontWeights.Bold,
                Style = (Style)FindResource("GrayButtonStyle")
            };
            // SetResourceReference makes these brushes dynamic, so replacing HdtTextBrush or
            // HdtButtonBrush in the resources recolours an open dialog as well.
            closeButton.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");
            closeButton.SetResourceReference(Control.BackgroundProperty, "HdtButtonBrush");

            {
                // AllowsTransparency needs WindowStyle.None in WPF. The transparent background
                // lets the Border's CornerRadius show as rounded window corners. The grid's rows
                // are title (Auto), scrolling text (Star, takes the remaining height) and button
                // (Auto).
                Window win = new()
                {
                    Title = "Trademarks & Credits",
                    Width = 620,
                    Height = 640,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Owner = this,

                    Content = new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(20),

                        Child = new Grid
                        {
                            RowDefinitions =
                            {
                                new RowDefinition { Height = GridLength.Auto },
                                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                new RowDefinition { Height = GridLength.Auto }
                            }
                        }
                    }
                };
                {
                    // The cast cannot fail, because Content was set to a Border in the initializer
                    // just above; brushes are applied here since an object initializer cannot call
                    // SetResourceReference.
                    Border b = (Border)win.Content;

                    b.SetResourceReference(
                        Border.BackgroundProperty,
                        "HdtPanelBrush");

                    b.SetResourceReference(
                        Border.BorderBrushProperty,
                        "HdtSoftBorderBrush");
                }

                // Reaches the Grid built in the initializer so the children can be placed into its
                // three rows.
                Grid grid = (Grid)((Border)win.Content).Child;

                TextBlock title = new()
                {
                    Text = "Trademarks & Credits",
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 16),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
                // The title is never given a row, so it stays in row 0 by default.
                title.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");
                {
                    // Turning off horizontal scrolling constrains the TextBlock's width to the
                    // viewport, which is what lets TextWrapping.Wrap break lines; with horizontal
                    // scrolling the text would run on as one wide line.
                    ScrollViewer scroll = new()
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                    };

                    // Row 1 is the Star row, so the text area absorbs whatever height the title
                    // and button leave and scrolls when the text is longer.
                    Grid.SetRow(scroll, 1);
                    TextBlock content = new() { Text = tekst, FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
                    content.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");
                    scroll.Content = content;

                    Grid.SetRow(closeButton, 2);
                    closeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

                    // The lambda captures win; the window is local, so nothing else holds a
                    // reference to close it.
                    closeButton.Click += (_, _) => win.Close();

                    grid.Children.Add(title);
                    grid.Children.Add(scroll);
                    grid.Children.Add(closeButton);

                    // Escape is a second way to close, since the window has no title bar or system
                    // close button.
                    win.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Escape)
                            win.Close();
                    };

                    // Modal: this call returns only after win closes, and Owner keeps the dialog
                    // above and centred on the main window.
                    win.ShowDialog();
                }

            }
        }
        /// <summary>
        /// Only forwards to ShowSupportProjectWindow, so the dialog can also be opened from places
        /// other than this click handler.
        /// </summary>
        private void SupportProject_Click(object sender, RoutedEventArgs e)
        {
            ShowSupportProjectWindow();
        }

        private void ShowSupportProjectWindow()
        {
            // Same borderless, transparent, owner-centred setup as the credits dialog, but the
            // content is a StackPanel instead of a three-row grid, because the text is short and
            // needs no scrolling.
            Window window = new()
            {
                Width = 520,
                Height = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Owner = this
            };

            Border mainBorder = new()
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22)
            };
            // The border carries the visible background and outline; the window itself stays
            // transparent so the rounded corners show.
            mainBorder.SetResourceReference(Border.BackgroundProperty, "HdtPanelBrush");
            mainBorder.SetResourceReference(Border.BorderBrushProperty, "HdtSoftBorderBrush");

            // Centring the stack vertically spreads spare height in the fixed 360-unit window
            // equally above and below the content.
            StackPanel panel = new()
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            TextBlock title = new()
            {
                Text = "Support the Project",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            // The title uses HdtRedBrush, not the text brush that the body and button use.
            title.SetResourceReference(TextBlock.ForegroundProperty, "HdtRedBrush");

            TextBlock desc = new()
            {
                Text =
                    "HDTeX is developed independently and made available completely free of charge.\n\n" +
                    "The application contains no advertisements, no trackers, collects no user data and works entirely offline.\n\n" +
                    "If you enjoy HDTeX and would like to support its continued development, you can do so by buying me a coffee.",

                TextWrapping = TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,

                FontSize = 16,
                LineHeight = 21,
                Margin = new Thickness(10, 20, 10, 18)
            };

            desc.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");

            // A Hyperlink is an inline element, so it needs a text container such as this
            // TextBlock to be placed in the panel.
            TextBlock link = new()
            {
                FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            Hyperlink hyperlink = new()
            {
                NavigateUri = new Uri("https://buycoffee.to/example-author")
            };

            hyperlink.SetResourceReference(
                Hyperlink.ForegroundProperty,
                "HdtRedBrush");
            hyperlink.Inlines.Add(new Run("Buy me a coffee"));

            // A Hyperlink outside a navigation host does not open its NavigateUri on its own; this
            // handler is what launches it.
            hyperlink.RequestNavigate += Hyperlink_RequestNavigate;

            link.Inlines.Add(hyperlink);

            // Same style and resource brushes as the credits CLOSE button, so both dialogs look
            // alike.
            Button ok = new()
            {
                Content = "OK",
                Width = 110,
                Height = 32,
                Margin = new Thickness(0, 24, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontWeight = FontWeights.Bold,
                Style = (Style)FindResource("GrayButtonStyle")
            };

            ok.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");
            ok.SetResourceReference(Control.BackgroundProperty, "HdtButtonBrush");
            ok.Click += (_, _) => window.Close();

            panel.Children.Add(title);
            panel.Children.Add(desc);
            panel.Children.Add(link);
            panel.Children.Add(ok);

            // The tree is assembled bottom-up and attached to the window last, just before it is
            // shown.
            mainBorder.Child = panel;
            window.Content = mainBorder;

            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    window.Close();
            };

            // Blocks until the dialog is closed by OK or Escape.
            window.ShowDialog();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute = true hands the address to the shell, which opens it with the
            // default handler; with it false, Process.Start would try to run the address as an
            // executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });

            // Marks the navigation as handled so WPF does no further navigation for this event.
            e.Handled = true;
        }

        private void License_Click(object sender, RoutedEventArgs e)
        {
            // Bullet points are literal • characters with \n breaks, and the runs of three or four
            // breaks widen the gaps between headings.
            string licenseText =

                "HDTeX (Valrara Diagnostic Tool eXtreme)\n\n" +

                "Copyright © valrara 2026\n\n" +

                "LICENSE\n\n" +

                "All Rights Reserved.\n\n" +

                "HDTeX is a hardware monitoring, diagnostic, stress testing and benchmarking application developed by valrara.\n\n" +

                "This software is provided free of charge for personal and evaluation purposes.\n\n" +

                "Unless explicitly permitted by the author, users may not:\n\n" +

                "• modify the software\n" +
                "• redistribute the software\n" +
                "• reverse engineer the software\n" +
                "• decompile the software\n" +
                "• create derivative works\n" +
                "• commercially resell the software\n\n" +

                "All rights not expressly granted remain reserved by the author.\n\n\n" +

                "DISCLAIMER\n\n" +

                "This software is provided \"as is\" without warranty of any kind, express or implied.\n\n" +

                "The author makes no guarantees regarding:\n" +

                "• compatibility\n" +
                "• stability\n" +
                "• accuracy\n" +
                "• performance\n" +
                "• fitness for a particular purpose\n\n" +

                "Hardware monitoring values may vary depending on hardware configuration, drivers, operating system behavior and hardware monitoring limitations.\n\n\n\n" +

                "DRIVER RECOMMENDATIONS\n\n" +

                "For optimal monitoring accuracy, hardware detection are strongly encouraged to install the latest available drivers before using HDTeX.\n\n" +

                "This includes, but is not limited to:\n\n" +

                "• graphics drivers\n" +
                "• chipset drivers\n" +
                "• motherboard drivers\n" +
                "• Intel Management Engine components\n" +
                "• AMD chipset drivers\n" +
                "• laptop manufacturer system drivers\n\n" +

                "The author assumes no responsibility for:\n\n" +

                "• hardware damage\n" +
                "• overheating\n" +
                "• instability\n" +
                "• benchmark inaccuracies\n" +
                "• data loss\n" +
                "• system corruption\n" +
                "• component degradation\n" +
                "• or any other issues resulting from the use of this software.\n\n\n" +

                "THIRD-PARTY COMPONENTS\n\n" +

                "HDTeX utilizes third-party open-source software components.\n\n" +

                "LibreHardwareMonitor\n\n" +

                "Copyright © LibreHardwareMonitor contributors\n\n" +

                "Licensed under the Mozilla Public License 2.0 (MPL-2.0)\n\n" +

                "LibreHardwareMonitor is used as a hardware communication and sensor acquisition layer for reading temperatures, voltages, clocks, power usage, fan speeds and other hardware telemetry.\n\n\n" +

                "TRADEMARKS\n\n" +

                "All product names, trademarks, logos and registered trademarks referenced within the software belong to their respective owners.\n\n" +

                "They are used strictly for identification, informational and compatibility purposes.\n\n\n" +

                "DEVELOPMENT\n\n" +

                "HDTeX is an actively developed project.\n\n" +

                "Features, monitoring methods, benchmark workloads, interface elements and internal systems may change between software versions without prior notice.\n\n\n" +

                "AI ASSISTANCE\n\n" +

                "Parts of the application design, architecture, development workflow and implementation were created with the assistance of OpenAI ChatGPT.\n\n\n" +

                "CONTACT\n\n" +

                "Author: contact@diagtool.example\n\n" +

                "Copyright © valrara 2026";

            // The license text is shown by ShowLicenseWindow, with "License" as its title.
            ShowLicenseWindow("License", licenseText);
        }

        /// <summary>
        /// Empties a sensor section while keeping its first child, which is taken to be the section
        /// header, and drops the cached values of the removed rows, and of CPU or memory readings,
        /// so they are rebuilt on the next fill.
        /// </summary>
        private void ClearSection(StackPanel section)
        {
            // Removing index 1 again and again keeps only the child at index 0; a section with
            // zero or one child is left as it is.
            while (section.Children.Count > 1)
            {
                section.Children.RemoveAt(1);
            }

            // Every key of this section goes (AddSensor prefixes it with the section's hash), as
            // its row was just removed; otherwise AddSensor would update the removed row and the
            // row would vanish. Of the other sections' keys, those holding " / " are spared even
            // when they mention CPU, CORE or memory. The match is case-sensitive: "Cpu Load"
            // stays, "CPU Load" is removed.
            var keysToRemove = sensorValues.Keys
                .Where(k =>
                    k.StartsWith(section.GetHashCode() + "_") ||
                    !k.Contains(" / ") &&
                    (
                        k == "CPU Utilization" ||
                        k.Contains("CPU") ||
                        k.Contains("CORE") ||
                        k.Contains("PACKAGE") ||
                        k.StartsWith("DDR") ||
                        k.StartsWith("DRAM") ||
                        k.StartsWith("RAM") ||
                        k.StartsWith("#") ||
                        k.StartsWith("Memory") ||
                        k.StartsWith("Individual")
                    )
                )
                .ToList();

            // The Where result was turned into a list first, so this loop does not enumerate
            // sensorValues.Keys while removing entries from sensorValues.
            foreach (string key in keysToRemove)
            {
                sensorValues.Remove(key);
            }
        }

        /// <summary>
        /// Picks one temperature for the graph: the package reading when it is usable, otherwise
        /// the hottest usable core reading, otherwise 0.
        /// </summary>
        private double GetBestCpuTemperatureForGraph()
        {
            // Only positive, non-NaN package readings count. For example, packageTemp 72 returns
            // 72 without looking at the cores.
            if (packageTemp > 0 && !double.IsNaN(packageTemp))
                return packageTemp;

            if (coreTemps != null)
            {
                // NaN and non-positive core values are dropped; DefaultIfEmpty(0) stops Max from
                // throwing when nothing is left. Example: packageTemp 0 and cores {NaN, 55, 61}
                // give 61.
                double maxCoreTemp = coreTemps
                    .Where(x => x > 0 && !double.IsNaN(x))
                    .DefaultIfEmpty(0)
                    .Max();

                // A result of 0 here means no core reading was usable, so control falls through to
                // the last return.
                if (maxCoreTemp > 0)
                    return maxCoreTemp;
            }

            // Callers must treat 0 as "no reading", since no real temperature is returned as 0 by
            // this method.
            return 0;
        }
        private static IEnumerable<IHardware> EnumerateHardwareRecursive(IHardware hardware)
        {
            // Yields the node before its children, so the order is depth-first pre-order: parent,
            // then each subtree in SubHardware order.
            yield return hardware;

            // The recursion is lazy, so SubHardware is read only while a caller enumerates. Each
            // level of depth adds one nested iterator to every yielded item.
            foreach (var subHardware in hardware.SubHardware)
            {
                foreach (var child in EnumerateHardwareRecursive(subHardware))
                    yield return child;
            }
        }
        /// <summary>
        /// Flattens the sensors of a hardware item and all its sub-hardware into one lazy sequence,
        /// in the parent-first order of EnumerateHardwareRecursive.
        /// </summary>
        private static IEnumerable<ISensor> EnumerateSensorsRecursive(IHardware hardware)
        {
            foreach (var item in EnumerateHardwareRecursive(hardware))
            {
                foreach (var sensor in item.Sensors)
                    yield return sensor;
            }
        }
        private void RefreshAllHardware()
        {
            // Does nothing until computer has been set, so it can be called before hardware access
            // is initialised.
            if (computer == null)
                return;

            // Accept hands the computer to the visitor stored in fullHardwareUpdateVisitor; what
            // gets updated depends on that visitor's code.
            computer.Accept(fullHardwareUpdateVisitor);
        }
    }
}
