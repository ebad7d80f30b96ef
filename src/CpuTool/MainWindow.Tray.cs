/*
 * Shows one notification-area icon per chosen temperature source and lets the user change that
 * choice. ShowTrayTemperatureWindow builds one checkbox per available source. Each toggle edits
 * selectedTrayTemperatureSensors, saves it and calls UpdateTrayTemperatureIcons with force set.
 * UpdateTrayTemperatureIcons keeps three dictionaries in step, all keyed by source key: the
 * NotifyIcon, the drawn icon it shows, and the last rounded value. RemoveTrayTemperatureIcon
 * clears one key from all three, and DisposeTrayTemperatureIcons does so for every key, releasing
 * each drawn icon's native handle through DestroyTrayDrawingIcon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lets the user pick which temperatures get their own icon in the notification area. Each
        /// change is saved at once and the icons are redrawn, in the credits dialog's frame.
        /// </summary>
        private void ShowTrayTemperatureWindow()
        {
            // The content is built anew on each call, so the checkboxes show the selection as it
            // stands when the dialog opens.
            StackPanel panel = new();

            TextBlock title = new()
            {
                Text = "Tray Temperature View",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Colours are bound to theme resources by reference, so they follow a theme change
            // even while the dialog is open.
            title.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");

            TextBlock hint = new()
            {
                Text = "Each checked temperature is shown as its own icon in the notification area.",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "HdtMutedTextBrush");

            panel.Children.Add(title);
            panel.Children.Add(hint);

            // Only sources available now get a checkbox. A saved key whose source is absent stays
            // in the selection but gets neither a box nor an icon.
            foreach (TrayTemperatureSource source in GetAvailableTrayTemperatureSources())
            {
                string key = source.Key;
                CheckBox box = new()
                {
                    Content = source.Label,
                    IsChecked = selectedTrayTemperatureSensors.Contains(key),
                    Margin = new Thickness(0, 3, 0, 3)
                };
                box.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");

                // One handler serves both Checked and Unchecked and reads IsChecked to tell which
                // happened, so the selection follows the box in either direction.
                RoutedEventHandler changed = (_, _) =>
                {
                    if (box.IsChecked == true)
                        selectedTrayTemperatureSensors.Add(key);
                    else
                        selectedTrayTemperatureSensors.Remove(key);

                    SaveTrayTemperatureSelection();
                    // Forcing skips the one-second throttle and the unchanged-value check, so a
                    // newly checked source appears at once and an unchecked one disappears at
                    // once.
                    UpdateTrayTemperatureIcons(true);
                };
                box.Checked += changed;
                box.Unchecked += changed;

                panel.Children.Add(box);
            }

            ShowThemedDialog("Tray Temperature View", 420, double.NaN, panel);
        }

        /// <summary>
        /// Keeps one notification-area icon per selected temperature, showing the rounded value
        /// ("--" without a reading). Unless forced, it runs at most once a second and redraws an
        /// icon only when its rounded value changed. Icons whose source is no longer selected or
        /// available are removed.
        /// </summary>
        private void UpdateTrayTemperatureIcons(bool force)
        {
            // Unforced calls within a second of the last refresh do nothing. Otherwise the
            // timestamp is taken even if no icon ends up redrawn.
            if (!force && DateTime.Now - lastTrayTemperatureRefresh < TimeSpan.FromSeconds(1))
                return;

            lastTrayTemperatureRefresh = DateTime.Now;

            List<TrayTemperatureSource> shown = GetAvailableTrayTemperatureSources()
                .Where(source => selectedTrayTemperatureSensors.Contains(source.Key))
                .ToList();

            // The keys are copied to a list first because RemoveTrayTemperatureIcon deletes from
            // trayTemperatureIcons while this loop runs. The match against shown sources ignores
            // case.
            foreach (string key in trayTemperatureIcons.Keys
                         .Where(key => !shown.Any(source => source.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                         .ToList())
            {
                RemoveTrayTemperatureIcon(key);
            }

            foreach (TrayTemperatureSource source in shown)
            {
                double? value = source.ReadValue();
                // int.MinValue marks a missing reading, so it differs from any real value.
                // Math.Round rounds halves to even here: 64.5 gives 64 and 65.5 gives 66.
                int rounded = value.HasValue ? (int)Math.Round(value.Value) : int.MinValue;

                // An existing icon is left untouched when the rounded value repeats. For example,
                // 64.2 followed by 63.8 both give 64. Two missing readings in a row also match,
                // because both give int.MinValue.
                if (!force &&
                    trayTemperatureIcons.ContainsKey(source.Key) &&
                    trayTemperatureLastRoundedValues.TryGetValue(source.Key, out int last) &&
                    last == rounded)
                {
                    continue;
                }

                string text = value.HasValue ? rounded.ToString() : "--";

                // A NotifyIcon is created the first time a source is shown and is reused after
                // that.
                if (!trayTemperatureIcons.TryGetValue(source.Key, out WinForms.NotifyIcon? notifyIcon))
                {
                    notifyIcon = new WinForms.NotifyIcon();
                    trayTemperatureIcons[source.Key] = notifyIcon;
                }

                // A fresh drawing icon is made on each redraw and kept in
                // trayTemperatureDrawingIcons, so its handle can be freed when it is replaced or
                // removed.
                Drawing.Icon icon = CreateTrayTemperatureIcon(text);
                notifyIcon.Icon = icon;
                notifyIcon.Text = $"{source.TrayLabel}: {text} °C";
                notifyIcon.Visible = true;

                // The previous icon is released only after the tray shows the new one.
                if (trayTemperatureDrawingIcons.TryGetValue(source.Key, out Drawing.Icon? previous))
                    DestroyTrayDrawingIcon(previous);

                trayTemperatureDrawingIcons[source.Key] = icon;
                trayTemperatureLastRoundedValues[source.Key] = rounded;
            }
        }

        /// <summary>
        /// Every key goes through RemoveTrayTemperatureIcon, iterating over a copy of the keys. The
        /// Clear afterwards also drops rounded values stored for keys that have no icon.
        /// </summary>
        private void DisposeTrayTemperatureIcons()
        {
            foreach (string key in trayTemperatureIcons.Keys.ToList())
                RemoveTrayTemperatureIcon(key);

            trayTemperatureLastRoundedValues.Clear();
        }

        /// <summary>
        /// A key absent from one of the dictionaries simply has no effect on that dictionary, so
        /// unknown keys pass through without action.
        /// </summary>
        private void RemoveTrayTemperatureIcon(string key)
        {
            // Failures during cleanup are swallowed, as in DisposeTrayIcon.
            try
            {
                if (trayTemperatureIcons.Remove(key, out WinForms.NotifyIcon? notifyIcon))
                {
                    // The icon is hidden before it is disposed. Its NotifyIcon is gone before the
                    // drawing icon it showed gets destroyed.
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }

                if (trayTemperatureDrawingIcons.Remove(key, out Drawing.Icon? icon))
                    DestroyTrayDrawingIcon(icon);

                trayTemperatureLastRoundedValues.Remove(key);
            }
            catch
            {
            }
        }

        /// <summary>
        /// White digits on a transparent 16 × 16 icon; three characters get a smaller font so they
        /// fit.
        /// </summary>
        private static Drawing.Icon CreateTrayTemperatureIcon(string text)
        {
            using Drawing.Bitmap bitmap = new(16, 16);
            // Labels of three or more characters, such as 100, use an 8-pixel font. Shorter ones,
            // including "--", use 11 pixels.
            using (Drawing.Graphics graphics = Drawing.Graphics.FromImage(bitmap))
            using (Drawing.Font font = new("Segoe UI", text.Length > 2 ? 8f : 11f, Drawing.FontStyle.Bold, Drawing.GraphicsUnit.Pixel))
            using (Drawing.StringFormat format = new() { Alignment = Drawing.StringAlignment.Center, LineAlignment = Drawing.StringAlignment.Center })
            {
                graphics.Clear(Drawing.Color.Transparent);
                // Text is drawn without anti-aliasing, so every pixel ends up either white or
                // still transparent.
                graphics.TextRenderingHint = Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                graphics.DrawString(text, font, Drawing.Brushes.White, new Drawing.RectangleF(0, 0, 16, 16), format);
            }

            // GetHicon creates a separate icon handle from the bitmap. The bitmap can therefore be
            // disposed when the method returns while the icon stays in use.
            return Drawing.Icon.FromHandle(bitmap.GetHicon());
        }

        /// <summary>
        /// Icon.FromHandle does not own the handle made by GetHicon, so it is destroyed here.
        /// </summary>
        private static void DestroyTrayDrawingIcon(Drawing.Icon icon)
        {
            // The handle is read before Dispose, and DestroyIcon frees it after the Icon object
            // has let it go.
            IntPtr handle = icon.Handle;
            icon.Dispose();
            DestroyIcon(handle);
        }
    }
}
