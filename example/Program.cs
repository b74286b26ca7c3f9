// Example: a window that shows both eyes and captures them through MobileEyes.
// Usage: MobileEyesExample.exe [eye type: 0 right, 1 left, 2 both (the default)]
using System;
using System.Drawing;
using System.Windows.Forms;
using ComponentFactory.Krypton.Toolkit;
using IrisMobileEyes;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        int eyeType = args.Length > 0 ? int.Parse(args[0]) : 2;
        Form form = new Form { Text = "MobileEyes", ClientSize = new Size(500, 280) };
        PictureBox pbLeft = new PictureBox { Bounds = new Rectangle(10, 10, 235, 220), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
        PictureBox pbRight = new PictureBox { Bounds = new Rectangle(255, 10, 235, 220), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
        KryptonButton button = new KryptonButton { Text = "Capture", Bounds = new Rectangle(200, 240, 100, 30) };
        form.Controls.AddRange(new Control[] { pbLeft, pbRight, button });

        MobileEyes eyes = new MobileEyes(ref pbLeft, ref pbRight, ref form, ref button);
        // Raised on the capture thread: reads the kept images and touches no control.
        eyes.IrisCaptured += () =>
        {
            if (eyes.lEye != null)
                Console.WriteLine("Left eye captured: {0}x{1}", eyes.lEye.Width, eyes.lEye.Height);
            if (eyes.rEye != null)
                Console.WriteLine("Right eye captured: {0}x{1}", eyes.rEye.Width, eyes.rEye.Height);
        };
        eyes.DeviceChangedHandler += change => Console.WriteLine("Device changed: " + change);
        form.Shown += (sender, e) => eyes.InitMobileEyes();
        button.Click += (sender, e) => eyes.StartCapture(eyeType);
        form.FormClosing += (sender, e) => eyes.UnInitMobileEyes();
        Application.Run(form);
    }
}
