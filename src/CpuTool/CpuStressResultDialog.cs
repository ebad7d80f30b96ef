/*
 * Reports the end of a CPU stress run. It picks one of four title and result texts based on
 * whether the user stopped the run and whether it was the extreme mode, and shows the elapsed
 * time.
 */
using System;
using System.Windows;

namespace CpuTool
{
    public partial class CpuStressResultDialog : Window
    {
        public CpuStressResultDialog(bool cancelledByUser, bool isExtreme, TimeSpan duration)
        {
            InitializeComponent();

            // Any run not flagged as stopped by the user is shown as passed.
            if (cancelledByUser)
            {
                if (isExtreme)
                {
                    TitleText.Text = "CPU Extreme Stress Test Stopped";
                    ResultText.Text = "EXTREME TEST STOPPED BY USER";
                }
                else
                {
                    TitleText.Text = "CPU Stress Test Stopped";
                    ResultText.Text = "TEST STOPPED BY USER";
                }
            }
            else
            {
                if (isExtreme)
                {
                    TitleText.Text = "CPU Extreme Stress Test Completed";
                    ResultText.Text = "EXTREME TEST PASSED";
                }
                else
                {
                    TitleText.Text = "CPU Stress Test Completed";
                    ResultText.Text = "TEST PASSED";
                }
            }

            // The colons are escaped for the custom TimeSpan format, and hh shows only the hours
            // component; for example, 1 day 2 h 3 m 4 s displays as 02:03:04.
            DurationText.Text = $"Duration: {duration:hh\\:mm\\:ss}";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
