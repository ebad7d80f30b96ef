/*
 * Shows a transparent, topmost, borderless WPF window over an owner window with three text blocks:
 * a top-left info box, a bottom-centre ESC hint and a bottom-right scene label. The blocks are
 * exposed as properties so the caller can change their text. The overlay copies the owner's
 * position and size when built, then follows its moves and resizes and closes with it through
 * event handlers. Once the native handle exists, extended window styles make it pass clicks
 * through and refuse activation.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace CpuTool.Tools.GpuStress;

public class GpuBenchmarkOverlay : Window
{
    public TextBlock InfoText { get; }
    public TextBlock EscText { get; }
    public TextBlock SceneText { get; }

    public GpuBenchmarkOverlay(Window owner)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        ShowActivated = false;
        IsHitTestVisible = false;

        // Match position and size
        Width = owner.ActualWidth;
        // ActualWidth and ActualHeight are 0 until the owner has been laid out; the SizeChanged
        // handler below corrects the size once layout happens.
        Height = owner.ActualHeight;
        Left = owner.Left;
        Top = owner.Top;

        Grid grid = new Grid{ Background = Brushes.Transparent };

        // Top left info box
        Border infoBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
            BorderBrush = Application.Current?.TryFindResource("HdtRedBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(110, 110, 110)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        InfoText = new TextBlock
        {
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Text = "GPU BENCHMARK"
        };
        infoBorder.Child = InfoText;
        grid.Children.Add(infoBorder);

        // ESC message at bottom center
        EscText = new TextBlock
        {
            Text = "Press ESC to stop test",
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 24)
        };
        grid.Children.Add(EscText);

        // Scene label at bottom right
        SceneText = new TextBlock
        {
            Text = "SCENE 1 OF 6: GEOMETRY TEST",
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 20,
            FontWeight = FontWeights.Bold
        };
        Border sceneBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        sceneBorder.Child = SceneText;
        grid.Children.Add(sceneBorder);

        Content = grid;

        // These handlers keep the overlay over the owner as it moves or resizes and close it when
        // the owner closes.
        owner.LocationChanged += (s, e) => { Left = owner.Left; Top = owner.Top; };
        owner.SizeChanged += (s, e) => { Width = owner.ActualWidth; Height = owner.ActualHeight; };
        owner.Closed += (s, e) => Close();
        // The native handle exists only from SourceInitialized on, so the style change cannot be
        // made in the constructor.
        SourceInitialized += (s, e) => MakeClickThrough(this);
    }

    /// <summary>
    /// Index of the extended window style for GetWindowLong/SetWindowLong, followed by the
    /// WS_EX_TRANSPARENT and WS_EX_NOACTIVATE flag values.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Lets clicks pass through the window at the native level and keeps it from being activated,
    /// so the semi-opaque boxes never take focus from the owner.
    /// </summary>
    internal static void MakeClickThrough(Window window)
    {
        // OR-ing the flags onto the current extended style keeps the styles WPF already set.
        // IsHitTestVisible alone affects only WPF hit testing, not how Windows routes native mouse
        // input.
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        int style = GetWindowLong(hwnd, GwlExStyle);
        SetWindowLong(hwnd, GwlExStyle, style | WsExTransparent | WsExNoActivate);
    }
}
