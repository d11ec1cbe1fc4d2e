/*
 * Turns video commands into JSON requests on the "video" channel of JsonInteropUtils, behind a
 * lazily created singleton. CSEngine.UpdateWindowSize drives Resize with device-pixel sizes.
 */
using System.Text.Json.Nodes;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using System.IO.Pipes;
using System.Text.Json;
using FenraNorLib;
using System.Text.Json.Serialization;
using Microsoft.Toolkit.Uwp.Notifications;
using FenraNorLib.Data;
using System.Windows.Threading;
namespace FenraNor
{
    public class CSVideo
    {
        // Singleton
        private static CSVideo _instance = null;
        /// <summary>
        /// Created on first access without locking. The setter does nothing, so the instance cannot
        /// be replaced.
        /// </summary>
        public static CSVideo Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new CSVideo();
                return _instance;
            }
            private set { }
        }

        public void SetDisplay(bool display)
        {
            JsonInteropUtils.SendRequest("video", "set_display", display);
        }

        /// <summary>
        /// Sends the size as a {w, h} object in device pixels, the units CSEngine computes.
        /// </summary>
        public void Resize(int w, int h)
        {
            var msg = new JsonObject
            {
                ["w"] = w,
                ["h"] = h
            };
            JsonInteropUtils.SendRequest("video", "set_resize", msg);
        }

        public string[] VideoCaptureDevices
        {
            get {
                return new string[0];
            }
        }

       

        /// <summary>
        /// Sends true as the request value and returns without any reply.
        /// </summary>
        public void ExportImage()
        {
            JsonInteropUtils.SendRequest("video", "export_image", true);
        }

        /// <summary>
        /// Sends true as the request value and returns without any reply.
        /// </summary>
        public void RefreshFrontEnd()
        {
            JsonInteropUtils.SendRequest("video", "refresh_front_end", true);
        }

        public int[] GetAvailableVideoCaptureFrameRates(int index, int res)
        {
            return new int[0];
        }

        public int[] GetAvailableVideoCaptureResolutions(int index, int axis)
        {
            return new int[0];
        }
    }
}
