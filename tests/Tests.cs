/*
 * Drives the panel end to end through the file-based DDE stub. Start writes the tracking file,
 * creates the panel as Program.MainWnd and a DDE object, and then shows the window. AssertShown
 * polls the value labels until they match, and xUnit calls Dispose after each test to release the
 * client, the DDE object and the window.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SDRSharpDriverDDE
{
    public class Tests : IDisposable
    {
        DDE dde;

        void Start(string trackingLine)
        {
            // Deleting first keeps a file from an earlier test from being read, and Start(null)
            // leaves no file, so the stub's Connect throws DdeException.
            File.Delete("Orbitron.Tracking");
            if (trackingLine != null) {
                File.WriteAllText("Orbitron.Tracking", trackingLine + "\n");
            }
            Program.MainWnd = new DriverPanel();
            dde = new DDE();
            Program.MainWnd.Show();
        }

        static void AssertShown(string expected)
        {
            // This joins the odd-indexed children (the value labels) with "|", for example
            // "ISS|120,25|45,5|145800000".
            Func<string> shown = () => string.Join("|", Program.MainWnd.Controls.Cast<Control>().Where((c, i) => i % 2 == 1).Select(c => c.Text));
            // This makes up to 100 tries 50 ms apart, about 5 seconds, and pumps messages so that
            // the BeginInvoke redraws can run on this thread.
            for (int i = 0; i < 100 && shown() != expected; i++) {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.Equal(expected, shown());
        }

        public void Dispose()
        {
            dde.clientDDE.Dispose();
            dde.Dispose();
            Program.MainWnd.Close();
        }

        [Fact]
        public void TrackingIsShownAndPublished()
        {
            // With German culture the panel shows decimal commas, while the published MQTT
            // payloads keep points.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            Start("SNNOAA_19 AZ200.5 EL10.25 DN137100000");
            AssertShown("NOAA 19|200,5|10,25|137100000");
            // This needs mosquitto_sub on the path: -C 4 exits after four messages and -W 5 gives
            // up after 5 seconds.
            var subscriber = Process.Start(new ProcessStartInfo("mosquitto_sub", "-t /OrbitronDDE/# -v -C 4 -W 5") {
                UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("/OrbitronDDE/Object NOAA 19\n/OrbitronDDE/Azimuth 200.5\n/OrbitronDDE/Elevation 10.25\n"
                + "/OrbitronDDE/Downlink 137100000\n", subscriber.StandardOutput.ReadToEnd());
            // The appended line is raised by the stub as a new update within about a second.
            File.AppendAllText("Orbitron.Tracking", "SNISS AZ120.25 EL45.5 DN145800000\n");
            AssertShown("ISS|120,25|45,5|145800000");
        }

        [Fact]
        public void OrbitronNotRunningIsShown()
        {
            Start(null);
            AssertShown("Error connecting to Orbitron|||");
        }

        [Fact]
        public void BadTrackingDataIsShown()
        {
            Start("SNISS AZ12x");
            AssertShown("Error parsing DDE data|||");
        }
    }
}
