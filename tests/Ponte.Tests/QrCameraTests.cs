/*
 * Tests QrCamera in two cases. In the first, data is encoded into a QR image and written as a
 * binary PPM file, and PONTE_CAMERA is pointed at that file so the camera reads from it. In the
 * second, no such file is given and the test checks the status label's text. Both tests show the
 * form and then call Application.DoEvents, sleeping 10 ms between calls, until the expected result
 * appears or 15 seconds pass.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Ponte.Tests
{
    public class QrCameraTests
    {
        [Fact]
        public void CameraFramesFillTheConnection()
        {
            var data = QrData.Create("http://127.0.0.1:47831", "PC da sala", "0123456789ABCDEF");
            string path = Path.Combine(Path.GetTempPath(), "ponte-" + Guid.NewGuid().ToString("N") + ".ppm");
            using (Bitmap qr = QrTools.Encode(data.Encode()))
            using (var file = File.Create(path))
            {
                // A P6 header holds the width, the height and the maximum channel value 255. After
                // it come three raw bytes (R, G, B) per pixel, row by row.
                byte[] header = Encoding.ASCII.GetBytes("P6\n" + qr.Width + " " + qr.Height + "\n255\n");
                file.Write(header, 0, header.Length);
                for (int y = 0; y < qr.Height; y++)
                    for (int x = 0; x < qr.Width; x++) { Color c = qr.GetPixel(x, y); file.WriteByte(c.R); file.WriteByte(c.G); file.WriteByte(c.B); }
            }
            // The variable is set before QrCamera is built. The finally block clears it and
            // deletes the file even when an assert throws.
            Environment.SetEnvironmentVariable("PONTE_CAMERA", path);
            QrData read = null;
            try
            {
                using (var camera = new QrCamera(d => read = d))
                {
                    camera.Show();
                    var clock = Stopwatch.StartNew();
                    while (read == null && clock.Elapsed.TotalSeconds < 15) { Application.DoEvents(); Thread.Sleep(10); }
                    // The camera is expected to have closed itself once it handed over the decoded
                    // data.
                    Assert.True(camera.IsDisposed);
                }
            }
            finally { Environment.SetEnvironmentVariable("PONTE_CAMERA", null); File.Delete(path); }
            // Comparing the encoded forms checks that every field of the data survived the trip
            // through the image.
            Assert.Equal(data.Encode(), read.Encode());
        }

        [Fact]
        public void NoCameraSaysSo()
        {
            using (var camera = new QrCamera(d => { }))
            {
                camera.Show();
                // Single throws unless the form holds exactly one Label.
                var status = camera.Controls.OfType<Label>().Single();
                var clock = Stopwatch.StartNew();
                // The loop waits while the label still shows its opening text, then the final
                // message is checked.
                while (status.Text == "Abrindo câmera…" && clock.Elapsed.TotalSeconds < 15) { Application.DoEvents(); Thread.Sleep(10); }
                Assert.Equal("Nenhuma câmera disponível. Use uma imagem do QR Code.", status.Text);
                camera.Close();
            }
        }
    }
}
