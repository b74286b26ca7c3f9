// Stand-in for libMobileEyes.Net, the dual-iris camera's device library, which no registry serves
// here. The camera sees two picture files, left.png and right.png, in the folder named by the
// environment variable MOBILEEYES_IMAGES, else in the folder handed to RME_Initialize.
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace libMobileEyes.Net
{
    public enum RME_Error
    {
        RME_Success,
        RME_Success_Capture_Canceled,
        RME_Success_Device_Present,
        RME_Error_AgentNotPresent,
        RME_Error_DeviceEndedCapture,
        RME_Error_StartupFailed,
        RME_Error_TriggerNotArmed
    }

    public enum RME_EyeType { RME_EyeTypeUnspecified, RME_EyeTypeLEFT, RME_EyeTypeRIGHT, RME_EyeTypeBTH }

    public enum RME_CapturePurpose { RME_CapturePurpose_IPI }

    public enum RME_DeviceChangeEvent { RME_DeviceArrival, RME_DeviceRemoval }

    public delegate void FrameCallBack(Bitmap bmp, IrisCaptureState state);

    public delegate void DeviceChangedCallBack(RME_DeviceChangeEvent deviceChanged);

    public class IrisCaptureState
    {
        public RME_EyeType WhichEye;
    }

    public class IrisImage
    {
        public int ErrorCode;
        public Bitmap Image;
        public Bitmap Overlay;
    }

    public class IrisImageQualityInfo
    {
    }

    public class libMobileEyes
    {
        private const int FramesPerEye = 5;
        private const int NoImage = 1;

        public DeviceChangedCallBack DeviceChangedHandler;
        private string folder;
        private volatile bool canceled;

        public RME_Error RME_Initialize(string path)
        {
            folder = Environment.GetEnvironmentVariable("MOBILEEYES_IMAGES") ?? path;
            // The device's arrival is reported from a thread of the library, as a plugged-in camera is.
            new Thread(() => DeviceChangedHandler?.Invoke(RME_DeviceChangeEvent.RME_DeviceArrival)) { IsBackground = true }.Start();
            return RME_Error.RME_Success;
        }

        // Runs until the capture ends: live frames of each asked eye, then its image.
        public RME_Error RME_StartCapture(FrameCallBack frameCallBack, ref IrisImage leftImage, ref IrisImageQualityInfo leftQuality,
            ref IrisImage rightImage, ref IrisImageQualityInfo rightQuality, int timeout, RME_CapturePurpose purpose, RME_EyeType eyeType)
        {
            canceled = false;
            leftImage = new IrisImage { ErrorCode = NoImage };
            rightImage = new IrisImage { ErrorCode = NoImage };
            if (folder == null)
                return RME_Error.RME_Error_AgentNotPresent;
            RME_EyeType[] eyes = eyeType == RME_EyeType.RME_EyeTypeBTH ? new[] { RME_EyeType.RME_EyeTypeLEFT, RME_EyeType.RME_EyeTypeRIGHT } : new[] { eyeType };
            Bitmap[] pictures = new Bitmap[eyes.Length];
            for (int i = 0; i < eyes.Length; i++)
            {
                string file = Path.Combine(folder, eyes[i] == RME_EyeType.RME_EyeTypeLEFT ? "left.png" : "right.png");
                if (!File.Exists(file))
                    continue;
                pictures[i] = new Bitmap(file);
                for (int n = 0; n < FramesPerEye; n++)
                {
                    if (canceled)
                        return RME_Error.RME_Success_Capture_Canceled;
                    frameCallBack(new Bitmap(pictures[i]), new IrisCaptureState { WhichEye = eyes[i] });
                    Thread.Sleep(50);
                }
            }
            if (canceled)
                return RME_Error.RME_Success_Capture_Canceled;
            for (int i = 0; i < eyes.Length; i++)
            {
                if (pictures[i] == null)
                    continue;
                Bitmap overlay = new Bitmap(pictures[i]);
                using (Graphics g = Graphics.FromImage(overlay))
                    g.DrawEllipse(Pens.Lime, overlay.Width / 4, overlay.Height / 4, overlay.Width / 2, overlay.Height / 2);
                IrisImage image = new IrisImage { ErrorCode = 0, Image = pictures[i], Overlay = overlay };
                if (eyes[i] == RME_EyeType.RME_EyeTypeLEFT)
                    leftImage = image;
                else
                    rightImage = image;
            }
            return RME_Error.RME_Success;
        }

        public void RME_Cancel()
        {
            canceled = true;
        }

        public void RME_Close()
        {
            folder = null;
        }
    }
}
