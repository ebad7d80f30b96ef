using System.ComponentModel;
using System.Windows;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        private bool _isClosing;

        /// <summary>
        /// The flag is raised before the Closing handlers run, which hand every board fan back to
        /// its default control themselves.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            _isClosing = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// Sends a fixed speed to the fan and saves it. While saved states are being applied the
        /// card's handlers skip this, because ApplySavedBoardFanState writes to the hardware itself.
        /// </summary>
        private void ApplyBoardFanManual(BoardFanChannel ch, float percent)
        {
            if (_loadingBoardFanState) return;

            // Keeps the input box in step with the slider, truncated as the box's own Enter
            // handler writes it.
            ch.ManualInput.Text = ((int)percent).ToString();

            // As in ApplyBoardFanCurve, a write failure is swallowed and the speed text changes
            // only after a successful write.
            try
            {
                ch.Control.Control?.SetSoftware(percent);
                ch.SpeedText.Text = $"{percent:0}%";
            }
            catch { }

            SaveBoardFanStates();
        }

        /// <summary>
        /// Hands the fan back to its BIOS (default) control and saves the Auto mode.
        /// </summary>
        private void RestoreBoardFanBios(BoardFanChannel ch)
        {
            if (_loadingBoardFanState) return;

            try { ch.Control.Control?.SetDefault(); } catch { }

            SaveBoardFanStates();
        }

        /// <summary>
        /// Curve takes precedence over Auto, and Manual is shown when neither is checked, the same
        /// order the timer tick and SaveBoardFanStates use. In curve mode the speed text is left to
        /// ApplyBoardFanCurve, and the curve points can be dragged only in that mode.
        /// </summary>
        private void UpdateBoardFanModeLabels(BoardFanChannel ch)
        {
            bool curve = ch.Curve.IsChecked.GetValueOrDefault();
            bool auto = ch.Auto.IsChecked.GetValueOrDefault();

            ch.HeaderModeText.Text = curve ? "Curve" : auto ? "Auto" : "Manual";
            ch.Canvas.IsEnabled = curve;

            if (auto && !curve)
                ch.SpeedText.Text = "Auto";
            else if (!curve)
                ch.SpeedText.Text = $"{(int)ch.Slider.Value}%";
        }
    }
}
