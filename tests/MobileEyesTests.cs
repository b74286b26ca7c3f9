/*
 * Drives MobileEyes against the stub camera: each test gets a fresh temp folder holding a red 8x6
 * left.png and a blue 10x4 right.png, named by MOBILEEYES_IMAGES, plus a shown form, a MobileEyes
 * that counts IrisCaptured raises and records the thread DeviceChangedHandler runs on, and a call
 * to InitMobileEyes. A test calls StartCapture and then pumps messages until the button is enabled
 * again, which marks the end of the capture. Only then does it check the kept images and what the
 * PictureBoxes show.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ComponentFactory.Krypton.Toolkit;
using Xunit;

namespace IrisMobileEyes.Tests
{
    // A shown Form with two PictureBoxes and a KryptonButton, and eye pictures in a temp folder
    // that MOBILEEYES_IMAGES names.
    public class MobileEyesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the random name gives every test its own
        /// pictures; Dispose deletes the folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private Form form = new Form();
        private PictureBox pbLeft = new PictureBox();
        private PictureBox pbRight = new PictureBox();
        private KryptonButton button = new KryptonButton();
        private readonly MobileEyes eyes;
        private int captured;
        /// <summary>
        /// Stays 0 until the device change is reported, and a managed thread id is never 0.
        /// </summary>
        private int deviceThread;

        public MobileEyesTests()
        {
            Directory.CreateDirectory(folder);
            // Each eye has its own size and colour, so AssertPicture can tell which file ended up
            // in which eye.
            Save("left.png", 8, 6, Color.Red);
            Save("right.png", 10, 4, Color.Blue);
            Environment.SetEnvironmentVariable("MOBILEEYES_IMAGES", folder);
            form.Controls.AddRange(new Control[] { pbLeft, pbRight, button });
            form.Show();
            eyes = new MobileEyes(ref pbLeft, ref pbRight, ref form, ref button);
            eyes.IrisCaptured += () => captured++;
            eyes.DeviceChangedHandler += e => deviceThread = Thread.CurrentThread.ManagedThreadId;
            eyes.InitMobileEyes();
        }

        public void Dispose()
        {
            // Closing the shown form disposes it and its controls.
            form.Close();
            Directory.Delete(folder, true);
        }

        private void Save(string name, int width, int height, Color color)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(color);
                bmp.Save(Path.Combine(folder, name));
            }
        }

        // Pumps the form's messages until the condition holds or 10 s pass, then for settle ms
        // so that what the capture thread still invokes arrives.
        private bool Pump(Func<bool> done, int settle = 300)
        {
            // The wait is capped at 10 s, so a capture that never ends fails the test instead of
            // hanging it.
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // The result is read before the settle pumping, so later messages cannot change it.
            bool result = done();
            for (watch.Restart(); watch.ElapsedMilliseconds < settle; Thread.Sleep(10))
                Application.DoEvents();
            return result;
        }

        private static void AssertPicture(Bitmap bmp, int width, int height, Color color)
        {
            Assert.Equal(new Size(width, height), bmp.Size);
            // The pictures are a single solid colour, so the top-left pixel is enough to identify
            // them.
            Assert.Equal(color.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void CaptureBothEyesKeepsAndShowsBoth()
        {
            eyes.StartCapture(2);
            // The button is already disabled when StartCapture returns, so its re-enabling is a
            // reliable sign that the capture has finished.
            Assert.False(button.Enabled);
            Assert.True(Pump(() => button.Enabled));
            // Exactly one raise shows the event fires once per capture, not once per live frame.
            Assert.Equal(1, captured);
            AssertPicture(eyes.lEye, 8, 6, Color.Red);
            AssertPicture(eyes.rEye, 10, 4, Color.Blue);
            Assert.Same(eyes.lEye, pbLeft.Image);
            Assert.Same(eyes.rEye, pbRight.Image);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void CaptureOneEyeKeepsOnlyThatEye(int eyeType)
        {
            eyes.StartCapture(eyeType);
            Assert.True(Pump(() => button.Enabled));
            Assert.Equal(1, captured);
            // Eye type 1 is the left eye and 0 the right, matching the example's usage line.
            if (eyeType == 1)
            {
                AssertPicture(eyes.lEye, 8, 6, Color.Red);
                Assert.Null(eyes.rEye);
            }
            else
            {
                AssertPicture(eyes.rEye, 10, 4, Color.Blue);
                Assert.Null(eyes.lEye);
            }
            Assert.Same(eyes.lEye, pbLeft.Image);
            Assert.Same(eyes.rEye, pbRight.Image);
        }

        [Fact]
        public void BothEyesWithOneMissingKeepsNeither()
        {
            // Without right.png the stub still returns the left image, but the right one comes
            // back with a nonzero ErrorCode, and this is expected to keep neither eye.
            File.Delete(Path.Combine(folder, "right.png"));
            eyes.StartCapture(2);
            Assert.True(Pump(() => button.Enabled));
            Assert.Equal(0, captured);
            Assert.Null(eyes.lEye);
            Assert.Null(eyes.rEye);
        }

        [Fact]
        public void CaptureWhoseHandlerThrowsStillEnablesTheButton()
        {
            // Added after the counting handler, so a throw here must still let the button come
            // back.
            eyes.IrisCaptured += () => { throw new InvalidOperationException(); };
            eyes.StartCapture(2);
            Assert.True(Pump(() => button.Enabled));
            Assert.Same(eyes.lEye, pbLeft.Image);
        }

        [Fact]
        public void UnknownEyeTypeCapturesNothingAndClearsTheBoxes()
        {
            eyes.StartCapture(2);
            Assert.True(Pump(() => button.Enabled));
            // 5 is none of 0, 1 or 2, and captured stays 1 from the first capture.
            eyes.StartCapture(5);
            Assert.True(Pump(() => button.Enabled));
            Assert.Equal(1, captured);
            Assert.Null(pbLeft.Image);
            Assert.Null(pbRight.Image);
            Assert.Null(eyes.lEye);
        }

        [Fact]
        public void DeviceChangeIsReportedOnTheFormsThread()
        {
            Assert.True(Pump(() => deviceThread != 0));
            // The stub reports arrival from a background thread, so a match with the test thread
            // shows the report was moved onto the form's thread.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, deviceThread);
        }

        [Fact]
        public void UnInitDuringCaptureCancelsIt()
        {
            int enabledThread = 0;
            button.EnabledChanged += (sender, e) => enabledThread = Thread.CurrentThread.ManagedThreadId;
            eyes.StartCapture(2);
            // Settle 0 cancels while frames are still arriving: the stub sends 5 frames per eye,
            // 50 ms apart, so about 500 ms for both eyes.
            Assert.True(Pump(() => pbLeft.Image != null, 0));
            eyes.UnInitMobileEyes();
            Assert.True(Pump(() => button.Enabled));
            Assert.Equal(0, captured);
            Assert.Null(eyes.lEye);
            Assert.Null(eyes.rEye);
            // Records the thread of the last Enabled change, which must be the form's thread even
            // when the capture is canceled.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, enabledThread);
        }
    }
}
