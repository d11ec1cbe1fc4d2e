using System;
using System.IO;
using System.Text;
using System.Windows;
using CLIInfinity;

namespace FenraNor.Windows
{
    /// <summary>
    /// Shows the program's console output and the engine's log while it is open. The owner turns
    /// the engine's log off again when it closes.
    /// </summary>
    public partial class DebugWindow : Window
    {
        private readonly TextWriter _consoleOut = Console.Out;
        private readonly TextWriter _consoleError = Console.Error;

        public DebugWindow()
        {
            InitializeComponent();

            LogWriter writer = new LogWriter(this);
            Console.SetOut(writer);
            Console.SetError(writer);
            CLILogger.SetLogLevel("Df0W");

            Closed += (sender, e) =>
            {
                Console.SetOut(_consoleOut);
                Console.SetError(_consoleError);
            };
        }

        /// <summary>
        /// Appends what is written, from any thread, to the window's text box.
        /// </summary>
        private class LogWriter : TextWriter
        {
            private readonly DebugWindow _window;

            public LogWriter(DebugWindow window)
            {
                _window = window;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                Write(value.ToString());
            }

            public override void Write(string value)
            {
                _window.Dispatcher.BeginInvoke(() =>
                {
                    _window.LogTextBox.AppendText(value);
                    _window.LogTextBox.ScrollToEnd();
                });
            }
        }
    }
}
