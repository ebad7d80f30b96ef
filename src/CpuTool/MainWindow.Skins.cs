/*
 * Each Apply…Skin method restyles the window by writing _activeSkinName and _zeroGravityLayout,
 * then overwriting font, solid-brush, gradient-brush and drop-shadow entries under fixed Hdt keys
 * in the window's Resources, and finally calling SyncThemeResourcesToApplication once every key is
 * written. Entries are replaced, not cleared, so a key that a skin leaves out keeps the value the
 * previous skin stored. UpdateSlidePanelGradientBrush works on its own: it reads the current
 * HdtPanelBrush and an accent brush back out of Resources and writes HdtSlidePanelGradientBrush,
 * so it reflects whichever skin was applied before it ran.
 */
using System.Windows;
using System.Windows.Media;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Unlike the other skins, this one uses Georgia for both fonts and never writes
        /// HdtFanGraphBrush or HdtMaxValueTextBrush, so those two resources keep whatever the last
        /// skin that set them stored; only the _fanGraphBrush field changes here.
        /// </summary>
        private void ApplyDarkYellowSkin()
        {
            _activeSkinName = "DarkYellow";
            // Reset here so that a true value left by ApplyZeroGravitySkin does not carry over
            // into this skin.
            _zeroGravityLayout = false;
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Georgia");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Georgia");
            Resources["HdtTextBrush"] = HdtSolid("#F5EEDB");
            Resources["HdtMutedTextBrush"] = HdtSolid("#B8AD92");
            Resources["HdtValueTextBrush"] = HdtSolid("#FFD56A");
            // _fanGraphBrush is a field, not a Resources entry, so this line does not change
            // anything that looks up HdtFanGraphBrush.
            _fanGraphBrush = HdtSolid("#FFC928");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#FFD21F");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFE47A");
            Resources["HdtRedBrush"] = HdtSolid("#D8A91E");
            Resources["HdtRedDimBrush"] = HdtSolid("#9A7818");
            Resources["HdtRedDarkBrush"] = HdtSolid("#40310B");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#5A5546");
            Resources["HdtGraphGridBrush"] = HdtSolid("#3C3930");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#2C2A24");
            // In this method, every CreateLinearBrush call that has a third stop passes false, and
            // every call with a null third stop passes true.
            Resources["HdtWindowBrush"] = CreateLinearBrush("#171715", "#27251F", "#191816", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#3A372E", "#1D1C18", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#302E28", "#22211D", "#2B2924", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#35322B", "#24231E", "#2E2C26", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#292720", "#3B382F", "#1E1D19", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#302E28", "#26241F", "#2D2B25", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#454239", "#2A2822", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#5A4D2A", "#352E1B", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#302D27", "#1B1A17", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#22211D");
            // A new DropShadowEffect object is built on each call. No Direction is set, so it
            // keeps the WPF default of 315 degrees and the 2-unit offset falls down and to the
            // right.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x18, 0x16, 0x10),
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = .72
            };
            // ShadowDepth 0 gives no offset, so the effect spreads evenly around the element like
            // a glow; its bytes FF C9 28 repeat the hex given to _fanGraphBrush.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0xFF, 0xC9, 0x28),
                BlurRadius = 18,
                ShadowDepth = 0,
                Opacity = .42
            };
            // Called only after every key has been assigned, so anything it reads from Resources
            // already holds this skin's values, including the two effects.
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Writes both the HdtFanGraphBrush resource and the _fanGraphBrush field, with different
        /// hex values, so users of the resource and users of the field get different brushes.
        /// </summary>
        private void ApplySunsetNavySkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "SunsetNavy";

            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Segoe UI");
            // Main text and section headings get different families here, unlike the Georgia-only
            // DarkYellow skin.
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Impact");

            Resources["HdtTextBrush"] = HdtSolid("#F4EBCB");
            Resources["HdtMutedTextBrush"] = HdtSolid("#AFA78C");
            Resources["HdtValueTextBrush"] = HdtSolid("#FFD84A");

            Resources["HdtFanGraphBrush"] = HdtSolid("#FFE45C");
            _fanGraphBrush = HdtSolid("#FFD400");

            // No red is used in this skin. Sunset Navy uses navy, yellow and navy-to-yellow gradients.
            Resources["HdtRedBrush"] = HdtSolid("#D6A900");
            Resources["HdtRedDimBrush"] = HdtSolid("#A78300");
            Resources["HdtRedDarkBrush"] = HdtSolid("#594700");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#FFD400");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFE66D");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#263852");
            Resources["HdtGraphGridBrush"] = HdtSolid("#18283D");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#101D2C");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#050B14", "#091524", "#06101D", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#15263D", "#081321", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#102039", "#091526", "#0D1B30", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#12233D", "#0A1728", "#0E1D32", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#0D192B", "#172B46", "#091421", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#102139", "#0A1728", "#0E1C31", false);

            Resources["HdtButtonBrush"] = CreateLinearBrush("#9B7800", "#4F3D00", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#C99C00", "#725800", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#493800", "#241C00", null, true);
            // HdtGraphBrush is a flat solid, unlike the panel and card entries above, which are
            // multi-stop gradients.
            Resources["HdtGraphBrush"] = HdtSolid("#081421");
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x00, 0x04, 0x0C),
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = .72
            };
            // Glow bytes FF D4 00 equal the #FFD400 used for _fanGraphBrush and
            // HdtWakeButtonBrush. Depth 0 keeps the glow centred, and blur 16 and opacity .34 are
            // lower than DarkYellow's 18 and .42.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0xFF, 0xD4, 0x00),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = .34
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Writes the same keys as ApplySunsetNavySkin in a different order. The final dictionary
        /// state does not depend on that order, because each line writes a distinct key.
        /// </summary>
        private void ApplyArcticCyanSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "ArcticCyan";

            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Segoe UI");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Impact");

            Resources["HdtTextBrush"] = HdtSolid("#EAF4F8");
            Resources["HdtMutedTextBrush"] = HdtSolid("#91A5B0");
            Resources["HdtValueTextBrush"] = HdtSolid("#72D9FF");

            Resources["HdtFanGraphBrush"] = HdtSolid("#4CC9FF");
            _fanGraphBrush = HdtSolid("#00BFFF");
            Resources["HdtRedBrush"] = HdtSolid("#087EA4");
            Resources["HdtRedDimBrush"] = HdtSolid("#0B5E7D");
            Resources["HdtRedDarkBrush"] = HdtSolid("#083B50");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#27434F");
            Resources["HdtGraphGridBrush"] = HdtSolid("#18313B");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#10262F");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#00BFFF");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#55D9FF");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#050A0D", "#0A151B", "#071116", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#14262E", "#081217", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#102129", "#091419", "#0D1B21", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#11252D", "#0A171C", "#0E1D23", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#0B171C", "#17303A", "#081217", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#102229", "#0A171C", "#0D1C22", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#0E6685", "#08384B", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#138EB6", "#09516B", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#094156", "#05242F", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#081419");
            // With no Direction set, the default 315-degree offset applies, as in the two skins
            // above.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = .7
            };
            // Glow bytes 00 BF FF equal the #00BFFF hex used for _fanGraphBrush and
            // HdtWakeButtonBrush.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x00, 0xBF, 0xFF),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = .30
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// The only Apply method in this file that sets _zeroGravityLayout to true. Every other
        /// Apply method sets it back to false, so switching to any of them clears the flag.
        /// </summary>
        private void ApplyZeroGravitySkin()
        {
            _zeroGravityLayout = true;

            _activeSkinName = "ZeroGravity";

            // Section text uses a narrower width of the same Bahnschrift family, which keeps
            // headings and body text matched.
            Resources["HdtMainFont"] =
                new System.Windows.Media.FontFamily("Bahnschrift");

            Resources["HdtSectionFont"] =
                new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");

            Resources["HdtTextBrush"] =
                HdtSolid("#EEF0FA");

            Resources["HdtMutedTextBrush"] =
                HdtSolid("#969BAD");

            Resources["HdtValueTextBrush"] =
                HdtSolid("#C4B8FF");

            Resources["HdtFanGraphBrush"] =
                HdtSolid("#B7A7FF");

            _fanGraphBrush =
                HdtSolid("#A58BFF");

            Resources["HdtRedBrush"] =
                HdtSolid("#9278FF");

            Resources["HdtRedDimBrush"] =
                HdtSolid("#6253A8");

            Resources["HdtRedDarkBrush"] =
                HdtSolid("#27213F");

            Resources["HdtWakeButtonBrush"] =
                HdtSolid("#A58BFF");

            Resources["HdtWakeButtonBorderBrush"] =
                HdtSolid("#C8BBFF");

            Resources["HdtSoftBorderBrush"] =
                HdtSolid("#36394A");

            Resources["HdtGraphGridBrush"] =
                HdtSolid("#272A38");

            Resources["HdtMaxBoxBrush"] =
                HdtSolid("#1A1B26");

            Resources["HdtWindowBrush"] =
                CreateLinearBrush(
                    "#08090F",
                    "#11121B",
                    "#090A11",
                    false);

            Resources["HdtTopBrush"] =
                CreateLinearBrush(
                    "#181A26",
                    "#0C0D14",
                    null,
                    true);

            Resources["HdtPanelBrush"] =
                CreateLinearBrush(
                    "#181A25",
                    "#10111A",
                    "#151721",
                    false);

            Resources["HdtCardBrush"] =
                CreateLinearBrush(
                    "#20222E",
                    "#151720",
                    "#1B1D28",
                    false);

            Resources["HdtHeaderCardBrush"] =
                CreateLinearBrush(
                    "#252837",
                    "#181A25",
                    "#11131B",
                    false);

            Resources["HdtRowBrush"] =
                CreateLinearBrush(
                    "#20222D",
                    "#181A23",
                    "#1D1F2A",
                    false);

            Resources["HdtButtonBrush"] =
                CreateLinearBrush(
                    "#35314D",
                    "#211E32",
                    null,
                    true);

            Resources["HdtButtonHoverBrush"] =
                CreateLinearBrush(
                    "#51486F",
                    "#2D2941",
                    null,
                    true);

            Resources["HdtButtonPressedBrush"] =
                CreateLinearBrush(
                    "#29253A",
                    "#17151F",
                    null,
                    true);

            Resources["HdtGraphBrush"] =
                HdtSolid("#0C0E15");

            // Direction 270 points the 7-unit offset straight down. BlurRadius 32 is the largest
            // panel-shadow blur in this file, against 18 for the first three skins and 24 to 26
            // for the later ones.
            Resources["HdtPanelShadow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            0x00,
                            0x00,
                            0x00),

                    BlurRadius = 32,
                    ShadowDepth = 7,
                    Direction = 270,
                    Opacity = .78
                };

            // Glow bytes 92 78 FF equal the #9278FF given to HdtRedBrush above.
            Resources["HdtRedGlow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            0x92,
                            0x78,
                            0xFF),

                    BlurRadius = 24,
                    ShadowDepth = 0,
                    Opacity = .42
                };

            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Builds HdtSlidePanelGradientBrush from the current HdtPanelBrush, either unchanged or
        /// with an accent overlay that fades in toward the right edge. None of the Apply methods
        /// here call it, so it picks up a skin's brushes only if it runs after that skin has been
        /// applied.
        /// </summary>
        private void UpdateSlidePanelGradientBrush()
        {
            // The ResourceDictionary indexer returns null for a missing key, and the is-pattern
            // also rejects a value that is not a Brush. In either case the method returns and
            // HdtSlidePanelGradientBrush keeps whatever it held before.
            if (!(Resources["HdtPanelBrush"] is System.Windows.Media.Brush panelBrush))
            {
                return;
            }

            // Black Noir and Dreaming of Zion use the panel gradient itself, without tinting.
            if (IsBlackNoirSkin || IsDreamingOfZionSkin)
            {
                // The same brush instance is stored under both keys, so no separate copy is made
                // for the slide panel.
                Resources["HdtSlidePanelGradientBrush"] = panelBrush;
                return;
            }

            // HdtWakeButtonBrush is tried first, and HdtRedBrush is used only if the wake brush is
            // missing or is not a SolidColorBrush. RainbowABCD and YellowChameleon build their
            // wake brush with CreateLinearBrush, so for them the accent comes from HdtRedBrush
            // whenever that call returns a non-solid brush.
            var accent =
                Resources["HdtWakeButtonBrush"] as SolidColorBrush ??
                Resources["HdtRedBrush"] as SolidColorBrush;

            // If no solid accent color exists, fall back to the original panel brush.
            if (accent == null)
            {
                Resources["HdtSlidePanelGradientBrush"] = panelBrush;
                return;
            }

            // Only R, G and B are used from the accent. Its own alpha is ignored, because each
            // stop below sets alpha explicitly.
            var accentColor = accent.Color;

            // Tint overlay drawn over the panel brush: transparent on the left, accent toward the right.
            var tintOverlay = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 0)
            };

            // 0.00:   left edge, no tint.
            // 0.43:   middle, still no tint.
            // 0.68:   faint tint (#1C) begins beyond the middle.
            // 1.00:   far-right edge, 27% opacity tint.
            tintOverlay.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x00, accentColor.R, accentColor.G, accentColor.B), 0.00));
            // Repeating alpha 0 at 0.43 keeps the left 43% fully clear; without this stop the tint
            // would start rising right from the left edge.
            tintOverlay.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x00, accentColor.R, accentColor.G, accentColor.B), 0.43));
            // Between 0.43 and 0.68, alpha rises linearly from 0 to 0x1C (28 of 255, about 11%).
            // For example, at offset 0.55 it is 28 × 0.12 / 0.25 ≈ 13, about 0x0D.
            tintOverlay.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x1C, accentColor.R, accentColor.G, accentColor.B), 0.68));
            // From 0.68 to the edge, alpha climbs from 28 to 68 over the last 32% of the width, so
            // the tint is strongest at the far right.
            tintOverlay.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x44, accentColor.R, accentColor.G, accentColor.B), 1.00)); // #44 = 27%

            // A 1×1 unit rectangle is enough because the DrawingBrush below uses Stretch.Fill,
            // which scales the drawing to whatever area the brush paints. Both layers share this
            // geometry, so they cover exactly the same region.
            var unitRect = new RectangleGeometry(new Rect(0, 0, 1, 1));
            var group = new DrawingGroup();
            // Children of a DrawingGroup render in order, so the panel brush is drawn first and
            // the mostly transparent overlay is drawn on top of it. Swapping these two lines would
            // paint the panel over the tint.
            group.Children.Add(new GeometryDrawing(panelBrush, null, unitRect));
            group.Children.Add(new GeometryDrawing(tintOverlay, null, unitRect));

            // A new DrawingBrush is stored each time the method gets this far, replacing the
            // earlier value under the key instead of changing it in place.
            Resources["HdtSlidePanelGradientBrush"] = new DrawingBrush(group)
            {
                Stretch = System.Windows.Media.Stretch.Fill
            };
        }

        /// <summary>
        /// Also writes HdtMaxValueTextBrush, which the first four skins never set, so a switch from
        /// this skin to one of those keeps this value.
        /// </summary>
        private void ApplyBlackNoirSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "BlackNoir";

            // Main window text uses Bahnschrift Light.
            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Bahnschrift Light");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");

            Resources["HdtTextBrush"] = HdtSolid("#F4F4F4");
            Resources["HdtMutedTextBrush"] = HdtSolid("#969696");
            Resources["HdtValueTextBrush"] = HdtSolid("#EAEAEA");
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#A8A8A8");

            Resources["HdtFanGraphBrush"] = HdtSolid("#E6E6E6");
            _fanGraphBrush = HdtSolid("#E6E6E6");

            Resources["HdtRedBrush"] = HdtSolid("#D6D6D6");
            Resources["HdtRedDimBrush"] = HdtSolid("#727272");
            Resources["HdtRedDarkBrush"] = HdtSolid("#242424");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#E6E6E6");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FAFAFA");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#353535");
            Resources["HdtGraphGridBrush"] = HdtSolid("#262626");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#151515");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#030303", "#080808", "#040404", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#171717", "#080808", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#111111", "#090909", "#0E0E0E", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#181818", "#0D0D0D", "#141414", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#1D1D1D", "#101010", "#090909", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#161616", "#101010", "#141414", false);

            // Use gray/white only for accents in this skin.
            Resources["HdtButtonBrush"] = CreateLinearBrush("#333333", "#1B1B1B", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#555555", "#2B2B2B", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#242424", "#101010", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#0A0A0A");
            // Direction 270 with depth 4 drops the shadow straight below. Opacity .82 ties with
            // the last two skins for the strongest panel shadow in this file.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 24,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = .82
            };
            // Opacity .22 is the faintest glow in this file; the other skins range from .30 to
            // .42.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0xDC, 0xDC, 0xDC),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = .22
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Here HdtWakeButtonBrush and all three button brushes are three-stop CreateLinearBrush
        /// gradients with the flag false, rather than the two-stop, null-third, true calls used for
        /// buttons in the earlier skins.
        /// </summary>
        private void ApplyRainbowABCDSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "RainbowABCD";

            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Bahnschrift Light");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");

            Resources["HdtTextBrush"] = HdtSolid("#FFF7FF");
            Resources["HdtMutedTextBrush"] = HdtSolid("#B9B3C8");
            Resources["HdtValueTextBrush"] = HdtSolid("#7CFFEA");
            // HdtMaxValueTextBrush gets a different hex from HdtValueTextBrush, so maximum
            // readings can be told apart from current ones.
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#FF8BEA");

            Resources["HdtFanGraphBrush"] = HdtSolid("#55F7FF");
            _fanGraphBrush = HdtSolid("#55F7FF");

            Resources["HdtRedBrush"] = HdtSolid("#FF4FD8");
            Resources["HdtRedDimBrush"] = HdtSolid("#8B3DFF");
            Resources["HdtRedDarkBrush"] = HdtSolid("#30184F");
            // Because this brush comes from CreateLinearBrush rather than HdtSolid,
            // UpdateSlidePanelGradientBrush takes its tint from HdtRedBrush whenever this value is
            // not a SolidColorBrush.
            Resources["HdtWakeButtonBrush"] = CreateLinearBrush("#FF3CAC", "#784BA0", "#2B86C5", false);
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#68F7FF");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#54466B");
            Resources["HdtGraphGridBrush"] = HdtSolid("#2C2740");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#171425");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#080812", "#151024", "#071621", false);
            // A three-stop top brush that passes true, a combination found elsewhere in this file
            // only in ApplyYellowChameleonSkin.
            Resources["HdtTopBrush"] = CreateLinearBrush("#2B1748", "#10111E", "#082533", true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#171322", "#0C0D14", "#101A20", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#21152B", "#10111A", "#10232A", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#311947", "#171423", "#0B2930", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#20162A", "#12131B", "#11232A", false);

            // These stops repeat the wake button's three hex values and flag exactly, so normal
            // buttons and the wake button are built from identical arguments.
            Resources["HdtButtonBrush"] = CreateLinearBrush("#FF3CAC", "#784BA0", "#2B86C5", false);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#FF6FD8", "#9B5CFF", "#43C6F5", false);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#B82D83", "#563572", "#1F668F", false);
            Resources["HdtGraphBrush"] = HdtSolid("#0B0C13");
            // The panel shadow is tinted with non-zero bytes rather than black, while keeping the
            // downward 270-degree direction used by the later skins.
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x24, 0x0C, 0x3A),
                BlurRadius = 26,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = .82
            };
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0xFF, 0x48, 0xD2),
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = .42
            };
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Follows the RainbowABCD pattern: three-stop gradients for the wake and button brushes, a
        /// three-stop top brush with the flag true, and its own HdtMaxValueTextBrush.
        /// </summary>
        private void ApplyYellowChameleonSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "YellowChameleon";

            Resources["HdtMainFont"] = new System.Windows.Media.FontFamily("Bahnschrift Light");
            Resources["HdtSectionFont"] = new System.Windows.Media.FontFamily("Bahnschrift SemiCondensed");

            Resources["HdtTextBrush"] = HdtSolid("#FFF5E6");
            Resources["HdtMutedTextBrush"] = HdtSolid("#B8A98F");
            Resources["HdtValueTextBrush"] = HdtSolid("#FFD45A");
            // As in RainbowABCD, maximum-value text gets its own brush, separate from
            // HdtValueTextBrush.
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#FF6A3D");

            Resources["HdtFanGraphBrush"] = HdtSolid("#FFC52E");
            _fanGraphBrush = HdtSolid("#FFC52E");

            Resources["HdtRedBrush"] = HdtSolid("#E84A24");
            Resources["HdtRedDimBrush"] = HdtSolid("#A3311F");
            Resources["HdtRedDarkBrush"] = HdtSolid("#4A180F");
            // A gradient wake brush, so the slide-panel tint falls back to HdtRedBrush (#E84A24)
            // whenever CreateLinearBrush returns a non-solid brush.
            Resources["HdtWakeButtonBrush"] = CreateLinearBrush("#C8A300", "#E36A12", "#A71919", false);
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFD45A");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#5B4733");
            Resources["HdtGraphGridBrush"] = HdtSolid("#34271E");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#1B1410");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#0B0905", "#1B1208", "#170807", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#3A2B0B", "#1B1208", "#35100D", true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#241A0D", "#120D08", "#1F0D0A", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#2C2110", "#171008", "#25100D", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#3C2C0E", "#21140A", "#34100D", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#2A1F0E", "#171109", "#25100D", false);

            // Button, hover and pressed brushes each use three stops in the same order. The
            // pressed stops are darker values and the hover stops lighter ones.
            Resources["HdtButtonBrush"] = CreateLinearBrush("#B58B00", "#D55A0A", "#8E1515", false);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#D6AB10", "#F07A18", "#B91E1E", false);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#806400", "#9C3D08", "#651010", false);
            Resources["HdtGraphBrush"] = HdtSolid("#120D08");
            Resources["HdtPanelShadow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x1E, 0x0A, 0x04),
                BlurRadius = 26,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = .82
            };
            // Glow blur 22 and opacity .42 match the RainbowABCD glow; only the color bytes
            // differ.
            Resources["HdtRedGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0xFF, 0x74, 0x18),
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = .42
            };
            SyncThemeResourcesToApplication();
        }
    }
}
