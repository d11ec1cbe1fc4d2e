/*
 * Shows modal popups owned by the main window: one asks before breaking every connection of a
 * device, the other edits an IP:port string. Each blocks on ShowDialog and acts only when
 * DialogResult is true, so a null or false result counts as cancel. The single instance is created
 * on the first read of Instance and can be replaced through its setter.
 */
using FenraNor.Windows;
using FenraNorLib;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FenraNor
{
    class Dialogs
    {
        #region Singleton class
        /// <summary>
        /// Backing field for Instance; if it is set to null, the next read creates a new instance.
        /// </summary>
        protected static Dialogs _instance = null;
        public static Dialogs Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Dialogs();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }
        #endregion


        /// <summary>
        /// Being async void, this returns to the caller at the first await and gives it no task to
        /// observe. question and message must not be null, because their Length is read.
        /// </summary>
        public async void DisconnectAll(string serial, string question = "", string message = "")
        {
            // A null or empty serial, or a serial with no known device, ends without showing
            // anything.
            if (serial == null || serial.Length == 0) return;

            MidaBexDevice device = DataManager.Instance.GetDeviceBySerial(serial);

            if (device == null) return;

            // The local device is called "this" in the default message, giving "remove all
            // connections to this device?"; other devices are called by their Name.
            string deviceNickName = serial == DataManager.Instance.Serial ? "this" : device.Name;

            GenericPopup popup = new GenericPopup(GenericPopup.PopupType.QUESTION)
            {
                Question = question.Length == 0 ? "Delete All Connections" : question,
                Message = message.Length == 0 ? "Are you sure you want to remove all connections to " + deviceNickName + " device?" : message,
                Owner = MainWindow.Instance
            };
            popup.ShowDialog();

            // A popup closed without an answer gives null, which is treated as No.
            if (popup.DialogResult == null) return;
            if (!popup.DialogResult.Value) return;

            await CSEngine.Instance.BreakAllConnections(serial);
        }

        public string IpPortOutputDialog(string text, string header)
        {
            GenericPopup popup = new GenericPopup(GenericPopup.PopupType.INPUT_FIELD);
            popup.InputField.Title = "";
            popup.InputField.HintText = "127.0.0.1:56000";
            popup.InputField.Text = text;
            // Puts the caret after the existing text so that typing appends to it.
            popup.InputField.CaretIndex = popup.InputField.Text.Length;
            popup.Question = header;
            popup.PopupImage = (BitmapImage)System.Windows.Application.Current.Resources["edit_1_png"];
            popup.Owner = MainWindow.Instance;
            popup.InputField.Validate += UserSettingsValidator.ValidateIpAndPortOutput;
            popup.ShowDialog();

            string result = null;
            // Closed without an answer: returns null.
            if (popup.DialogResult == null) return result;

            if (popup.DialogResult.Value)
            {
                // Leading and trailing spaces are removed from the accepted input.
                result = popup.InputField.Text.Trim();
            }

            popup.InputField.Validate -= UserSettingsValidator.ValidateIpAndPortOutput;
            return result;
        }
    }
}
