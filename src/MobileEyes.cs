/*
 * Drives an iris capture device through the device library and mirrors its live frames and final
 * images into two picture boxes on a form. A caller builds the object with the boxes, form and
 * button, calls InitMobileEyes to create and initialize the library, then StartCapture for each
 * capture, and UnInitMobileEyes on exit. StartCapture clears earlier results, disables the button
 * and runs captureImages on a worker thread. Library frame and device-change callbacks are
 * marshalled onto the form's thread. When capture returns, captureImages stores the images, raises
 * IrisCaptured on success and invokes UpdateGui to refresh the boxes and re-enable the button.
 */
using System;

namespace IrisMobileEyes
{
    #region MobileEyesLibrary Usage

    public class MobileEyes
    {
        #region enums & delegates
        /// <summary>
        /// Only the constructor assigns these, to false, so UpdateGui shows the plain images rather
        /// than the overlays.
        /// </summary>
        private bool showLeftOverlay, showRightOverlay;
        public delegate void IrisImageCapturedHandler();
        /// <summary>
        /// Re-raised by libDeviceChangedCallBack once it is running on the form's thread.
        /// </summary>
        public event libMobileEyes.Net.DeviceChangedCallBack DeviceChangedHandler;
        /// <summary>
        /// Raised from the worker thread inside captureImages, not the GUI thread, so handlers that
        /// touch controls must marshal for themselves.
        /// </summary>
        public event IrisImageCapturedHandler IrisCaptured;

        #endregion

        #region Member Variables
        
        /// <summary>
        /// Created in InitMobileEyes; StartCapture and UnInitMobileEyes use it, so InitMobileEyes
        /// has to run first.
        /// </summary>
        private libMobileEyes.Net.libMobileEyes m_mobileEyesLibrary = null;
        private bool closing = false;
        /// <summary>
        /// Result of the latest library call; written on the worker thread and read by UpdateGui on
        /// the GUI thread.
        /// </summary>
        private libMobileEyes.Net.RME_Error cameraError;
        private libMobileEyes.Net.IrisImageQualityInfo LeftEyeQuality;
        private libMobileEyes.Net.IrisImageQualityInfo RightEyeQuality;
        /// <summary>
        /// Live frames shown per eye, reset at each capture start and counted up in frame.
        /// </summary>
        private int lFrameCount;
        private int rFrameCount;
        /// <summary>
        /// Public so callers can read the result after IrisCaptured; null for an eye that was not
        /// captured.
        /// </summary>
        public System.Drawing.Bitmap lEye;
        private System.Drawing.Bitmap lEyeOverlay;
        public System.Drawing.Bitmap rEye;
        private System.Drawing.Bitmap rEyeOverlay;
        private System.Windows.Forms.PictureBox pbLeft, pbRight;
        private System.Windows.Forms.Form frm;
        private int eyetype;  // 2= both, 1= object as left, 0= object as right eye
        private ComponentFactory.Krypton.Toolkit.KryptonButton btn;
       
        # endregion

        /// <summary>
        /// The form is used for Invoke and BeginInvoke marshalling, and the button is disabled
        /// while a capture runs.
        /// </summary>
        public MobileEyes(ref System.Windows.Forms.PictureBox pbL, ref System.Windows.Forms.PictureBox pbR, ref System.Windows.Forms.Form frm1, ref ComponentFactory.Krypton.Toolkit.KryptonButton btn1)
        {
            this.pbLeft = pbL;
            this.pbRight = pbR;
            this.frm = frm1;
            this.btn = btn1;
            showLeftOverlay = false;
            showRightOverlay = false;
        }

        public void InitMobileEyes()
        {
            closing = false;

            m_mobileEyesLibrary = new libMobileEyes.Net.libMobileEyes();

            // Set the device changed event handler.
            m_mobileEyesLibrary.DeviceChangedHandler = new libMobileEyes.Net.DeviceChangedCallBack(libDeviceChangedCallBack);

            // The initialization result lands in cameraError rather than being thrown, and the
            // library's folder is the application's startup path.
            cameraError = m_mobileEyesLibrary.RME_Initialize(System.Windows.Forms.Application.StartupPath);
        }

        public void StartCapture(int Itype)
        {
            try
            {
                // Values other than 0, 1 and 2 make captureImages skip RME_StartCapture, so
                // cameraError stays RME_Success and UpdateGui just re-enables the button.
                eyetype = Itype;
                
                // Cleared so that a failed capture leaves neither the previous images nor stale
                // results visible.
                rEye = null;
                lEye = null;
                cameraError = libMobileEyes.Net.RME_Error.RME_Success;

                pbLeft.Image = null;
                pbLeft.Invalidate();
                pbRight.Image = null;
                pbRight.Invalidate();
                // Stays disabled until the worker thread re-enables it through the cancel path or
                // UpdateGui.
                this.btn.Enabled=false;
                
                // captureImages reads the ref results as soon as RME_StartCapture returns, so that
                // wait happens off the GUI thread.
                System.Threading.Thread thrd = new System.Threading.Thread(new System.Threading.ThreadStart(captureImages));
                thrd.Name = "captureImages";
                thrd.Start();
            }
            catch (Exception e)
            {
            }
        }

        // Create a method for a delegate.
        protected virtual void OnIrisCaptured()
        {
            if (IrisCaptured != null)
                IrisCaptured();
        }
        public void UnInitMobileEyes()
        {
            closing = true;

            // On User Exit, insure the camera is closed.
            m_mobileEyesLibrary.RME_Cancel();
            // Cancel comes before Close so any running capture is ended before the device is shut.
            m_mobileEyesLibrary.RME_Close();
        }

        private void captureImages()
        {
            try
            {
                // Filled in by the library through ref; an ErrorCode of 0 marks a usable image.
                libMobileEyes.Net.IrisImage leftIrisImage = new libMobileEyes.Net.IrisImage();
                libMobileEyes.Net.IrisImage rightIrisImage = new libMobileEyes.Net.IrisImage();

                // Test calculate quality stuff
                LeftEyeQuality = new libMobileEyes.Net.IrisImageQualityInfo();
                RightEyeQuality = new libMobileEyes.Net.IrisImageQualityInfo();

                lFrameCount = 0;
                rFrameCount = 0;

                if (eyetype == 2)
                {
                    // The three branches differ only in eye type; frame receives the live previews
                    // while this call runs.
                    cameraError = m_mobileEyesLibrary.RME_StartCapture(new libMobileEyes.Net.FrameCallBack(frame), ref leftIrisImage, ref LeftEyeQuality, ref rightIrisImage, ref RightEyeQuality, 10, libMobileEyes.Net.RME_CapturePurpose.RME_CapturePurpose_IPI, libMobileEyes.Net.RME_EyeType.RME_EyeTypeBTH);
                }
                else if (eyetype == 1)
                {
                    cameraError = m_mobileEyesLibrary.RME_StartCapture(new libMobileEyes.Net.FrameCallBack(frame), ref leftIrisImage, ref LeftEyeQuality, ref rightIrisImage, ref RightEyeQuality, 10, libMobileEyes.Net.RME_CapturePurpose.RME_CapturePurpose_IPI, libMobileEyes.Net.RME_EyeType.RME_EyeTypeLEFT);
                }
                else if (eyetype == 0)
                {
                    cameraError = m_mobileEyesLibrary.RME_StartCapture(new libMobileEyes.Net.FrameCallBack(frame), ref leftIrisImage, ref LeftEyeQuality, ref rightIrisImage, ref RightEyeQuality, 10, libMobileEyes.Net.RME_CapturePurpose.RME_CapturePurpose_IPI, libMobileEyes.Net.RME_EyeType.RME_EyeTypeRIGHT);
                }

                // A two-eye capture with both error codes 0 stores all four bitmaps and then
                // raises IrisCaptured.
                if (rightIrisImage.ErrorCode == 0 && leftIrisImage.ErrorCode == 0 && eyetype == 2)
                {
                    rEye = rightIrisImage.Image;
                    rEyeOverlay = rightIrisImage.Overlay;
                    lEye = leftIrisImage.Image;
                    lEyeOverlay = leftIrisImage.Overlay;
                    OnIrisCaptured();
                    
                }
                else if (rightIrisImage.ErrorCode == 0 && leftIrisImage.ErrorCode != 0 && eyetype == 2)
                {
                    // If only one eye of a two-eye capture succeeded, IrisCaptured is not raised
                    // and the successful eye's image is not stored either.
                    lEye = null;
                    lEyeOverlay = null;
                    
                }
                else if (rightIrisImage.ErrorCode != 0 && leftIrisImage.ErrorCode == 0 && eyetype == 2)
                {
                    rEye = null;
                    rEyeOverlay = null;
                    
                }
                else if (rightIrisImage.ErrorCode == 0 && eyetype == 0)
                {
                    // IrisCaptured handlers run before the left-eye fields are set to null below.
                    rEye = rightIrisImage.Image;
                    rEyeOverlay = rightIrisImage.Overlay;
                    OnIrisCaptured();
                    lEye = null;
                    lEyeOverlay = null;

                }
                else if (leftIrisImage.ErrorCode == 0 && eyetype == 1)
                {
                    lEye = leftIrisImage.Image;
                    lEyeOverlay = leftIrisImage.Overlay;
                    OnIrisCaptured();
                    rEye = null;
                    rEyeOverlay = null;
                }
                // A cancelled capture re-enables the button straight away, before UpdateGui runs.
                if (cameraError == libMobileEyes.Net.RME_Error.RME_Success_Capture_Canceled)
                            frm.Invoke(new System.Windows.Forms.MethodInvoker(delegate { btn.Enabled = true; }));
                //In case user cancles capturing; device will not cause the acceptance callback
                try
                {
                    // Invoke waits until UpdateGui has finished; an exception from it, such as
                    // when the form is gone, is caught so the thread ends quietly.
                    frm.Invoke(new System.Windows.Forms.MethodInvoker(UpdateGui));
                }
                catch { }
            }
            catch (Exception ex)
            {
                // The capture failed: UpdateGui still re-enables the button and shows what was kept.
                try { frm.Invoke(new System.Windows.Forms.MethodInvoker(UpdateGui)); }
                catch { }
            }
        }

        // Updates the GUI when a frame is collected from the Iris Capture device.
        void frame(System.Drawing.Bitmap bmp, libMobileEyes.Net.IrisCaptureState state)
        {
            // Force the method to run on the GUI thread.
            if (frm.InvokeRequired)
            {
                // Null frames are dropped; BeginInvoke queues the frame without waiting, so the
                // capture thread is not held up by painting.
                if (bmp != null)
                    frm.BeginInvoke(new libMobileEyes.Net.FrameCallBack(frame), new object[] { bmp, state });
            }
            else
            {
                // Frames with no eye specified are ignored.
                switch (state.WhichEye)
                {
                    case libMobileEyes.Net.RME_EyeType.RME_EyeTypeUnspecified: break;
                    case libMobileEyes.Net.RME_EyeType.RME_EyeTypeLEFT:
                        lFrameCount++;
                        pbLeft.Image = bmp;
                        break;

                    case libMobileEyes.Net.RME_EyeType.RME_EyeTypeRIGHT:
                        rFrameCount++;
                        pbRight.Image = bmp;
                        break;
                }
            }
        }

        // Must update the gui on the GUI thread.
        private void UpdateGui()
        {
                // Every branch below sets the button enabled, so it comes back whatever the error
                // code.
                if (cameraError == libMobileEyes.Net.RME_Error.RME_Success)
                {
                    btn.Enabled= true;
                }
                else if (cameraError == libMobileEyes.Net.RME_Error.RME_Success_Device_Present || cameraError == libMobileEyes.Net.RME_Error.RME_Error_AgentNotPresent
                    || cameraError == libMobileEyes.Net.RME_Error.RME_Error_DeviceEndedCapture || cameraError == libMobileEyes.Net.RME_Error.RME_Error_StartupFailed || cameraError == libMobileEyes.Net.RME_Error.RME_Error_TriggerNotArmed)
                {
                    btn.Enabled = true;
                }
                else
                {
                    btn.Enabled = true;
                    switch (cameraError)
                    {
                        case libMobileEyes.Net.RME_Error.RME_Error_StartupFailed:
                            break;
                        case libMobileEyes.Net.RME_Error.RME_Error_DeviceEndedCapture:
                            break;
                        case libMobileEyes.Net.RME_Error.RME_Error_AgentNotPresent:
                            break;
                        case libMobileEyes.Net.RME_Error.RME_Error_TriggerNotArmed:
                            break;
                        case libMobileEyes.Net.RME_Error.RME_Success_Device_Present:
                            break;
                        case libMobileEyes.Net.RME_Error.RME_Success_Capture_Canceled:
                            btn.Enabled = true;
                            break;

                    }
                }

            // Update the overlay on the eye - need to always do this because sometime shows and sometimes does not.
            if (showLeftOverlay)
            {
                // A null bitmap here empties the box, as after a failed eye.
                pbLeft.Image = lEyeOverlay;
            }
            else
            {
                pbLeft.Image = lEye;
            }

            if (showRightOverlay)
            {
                pbRight.Image = rEyeOverlay;
            }
            else
            {
                pbRight.Image = rEye;
            }

        }

        private void AcceptMobileEyes()
        {

        }

        /// <summary>
        /// The library may call in from another thread, so the method re-posts itself with
        /// BeginInvoke, and the second call, on the GUI thread, raises the event.
        /// </summary>
        private void libDeviceChangedCallBack(libMobileEyes.Net.RME_DeviceChangeEvent deviceChanged)
        {
            // Raise the device changed event on the GUI thread.
            if (frm.InvokeRequired)
                frm.BeginInvoke(new libMobileEyes.Net.DeviceChangedCallBack(libDeviceChangedCallBack), new object[] { deviceChanged });
            else if (DeviceChangedHandler != null)
                DeviceChangedHandler(deviceChanged);
        }


    }
   
    #endregion

}
