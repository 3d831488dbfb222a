/*
 * Shows four tracking values (object, azimuth, elevation and downlink) in labels next to fixed
 * captions. Each setter stores its value, and once the window has a handle it posts a redraw of
 * all four labels to the UI thread. Values set before then are kept in the array and shown by the
 * Load handler.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SDRSharpDriverDDE
{
    public class DriverPanel : Form
    {
        string[] values = new string[4];
        Label[] labels = new Label[4];

        public DriverPanel()
        {
            Text = "Orbitron DDE";
            string[] captions = { "Object", "Azimuth", "Elevation", "Downlink" };
            for (int i = 0; i < 4; i++) {
                Controls.Add(new Label { Text = captions[i], Location = new Point(10, 10 + i * 25), AutoSize = true });
                // Each row adds its caption label and then its value label, so value labels sit at
                // the odd child indices, which the tests rely on.
                Controls.Add(labels[i] = new Label { Location = new Point(100, 10 + i * 25), AutoSize = true });
            }
            Load += delegate { ShowValues(); };
        }

        public string TargetObject { set { SetValue(0, value); } }
        public string TargetAzimuth { set { SetValue(1, value); } }
        public string TargetElevation { set { SetValue(2, value); } }
        public string TargetDownlink { set { SetValue(3, value); } }

        // Runs on the DDE thread; Load shows earlier values
        void SetValue(int index, string value)
        {
            values[index] = value;
            if (IsHandleCreated) {
                // BeginInvoke queues the redraw without waiting, so the calling thread is never
                // blocked by the UI thread.
                BeginInvoke(new MethodInvoker(ShowValues));
            }
        }

        void ShowValues()
        {
            for (int i = 0; i < 4; i++) {
                labels[i].Text = values[i];
            }
        }
    }
}
