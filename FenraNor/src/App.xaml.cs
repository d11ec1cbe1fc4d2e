/*
 * Keeps the application to one running instance with a named mutex and a named auto-reset event: a
 * second launch signals the event and shuts down, while the first runs a background thread that
 * waits on it and reopens the main window on the UI thread. Startup also registers AppDomain
 * handlers for resolving assemblies from the executable's folder and for unhandled exceptions, and
 * it reacts to toast notification clicks. Exceptions from the domain or the dispatcher go to
 * HandleException, which appends details to Log.txt, offers to send a crash report, then shuts the
 * application down.
 */
using System;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Runtime.ExceptionServices;
using FenraNor.Pages;

namespace FenraNor { 
    public partial class App : Application {

        /// <summary>
        /// Kept in a static field so the mutex stays referenced while the process runs; the first
        /// process owns it from creation.
        /// </summary>
        static Mutex? _mutex;
        /// <summary>
        /// Shared across processes by name; each Set from a later launch releases exactly one
        /// WaitOne in the listener thread.
        /// </summary>
        EventWaitHandle? _eventWaitHandle;

        protected override void OnStartup(StartupEventArgs e) {
            // Runs first so the resolve and exception handlers are in place for the rest of
            // startup.
            CheckDLLs();
            bool createdNew;
            // createdNew is true only for the process that creates this name; a later launch opens
            // the existing mutex and gets false.
            _mutex = new Mutex(initiallyOwned: true, name: "LANRIRIO_Drarario", createdNew: out createdNew);
            // Every launch opens the same named event; false means it starts unsignaled.
            _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "LANRIRIO_Drarario_Event");

            if (!createdNew) {
                _eventWaitHandle.Set();
                // The application has already been made active by the other process,
                // so it's safe to exit: this launch opens no window and sets nothing up.
                Current?.Shutdown();
                // Clearing StartupUri keeps this launch from loading the startup window after
                // shutdown has been requested.
                StartupUri = null;
                return;
            }

            Thread task = new(() => {
                // Blocks until another launch calls Set; auto-reset returns the event to
                // unsignaled, so each launch causes one pass of the loop.
                while (_eventWaitHandle.WaitOne())
                {
                    // BeginInvoke queues the window work on the UI thread without blocking this
                    // listener.
                    Current?.Dispatcher.BeginInvoke(() =>
                    {
                        // When another instance was launched, bring the main window of the running application in focus
                        (Current?.MainWindow as MainWindow)?.SystemTrayMenuItem_Open(null, null);
                    });
                }
            })
            {
                // A background thread does not keep the process alive once the UI shuts down, even
                // while blocked in WaitOne.
                IsBackground = true
            };
            task.Start();

            // Listen to notification activation
            ToastNotificationManagerCompat.OnActivated += toastArgs => {
                if (toastArgs == null) {
                    return;
                }
                // Obtain the arguments from the notification
                ToastArguments args = ToastArguments.Parse(toastArgs.Argument);

                // Obtain any user input (text boxes, menu selections) from the notification
                _ = toastArgs.UserInput;

                // Need to dispatch to UI thread if performing UI operations
                Current?.Dispatcher.Invoke(delegate {
                    // A click whose "action" argument is "dismiss" leaves the window alone; other
                    // actions bring it forward.
                    if (args.Get("action") != "dismiss") {
                        FenraNor.MainWindow.Instance?.Activate();
                    }
                });
            };

            // Only the first instance reaches this, so only it raises Startup and opens a window.
            base.OnStartup(e);
        }

        void CheckDLLs() {
            try {
                // Package.Current throws when the app runs without package identity, in which case
                // the base directory is used instead.
                var dir = global::Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
            } catch(Exception) {
                var dir = AppContext.BaseDirectory;
            }
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // AssemblyResolve fires only after normal probing fails to find an assembly.
            currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomainAssemblyResolve);
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomainUnhandledException);
            // Logs every thrown exception to the console, including ones that are later caught.
            currentDomain.FirstChanceException += (object? sender, FirstChanceExceptionEventArgs eventArgs) => {
                Console.WriteLine($"FirstChanceException: {eventArgs.Exception.Message}");
            };
        }

        [HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            HandleException(e.ExceptionObject as Exception);
        }

        System.Reflection.Assembly? CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args) {
            // Candidate assemblies are looked up beside the executing assembly.
            string dllPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
            var data = args.Name.Split(',');
            string name = data[0];
            string? culture = (data.Length < 3) ? null : data[2].Substring(data[2].IndexOf('=') + 1);
            string assemblyName = (name) + ".dll";
            // Satellite resource assemblies live in a culture subfolder: the example above
            // resolves to dllPath\de-DE\Foo.resources.dll.
            string assemblyPath = (name.EndsWith(".resources")) ? System.IO.Path.Combine(System.IO.Path.Combine(dllPath, culture!), assemblyName) : System.IO.Path.Combine(dllPath, assemblyName);
            if (System.IO.File.Exists(assemblyPath) == true) {
                return System.Reflection.Assembly.LoadFrom(assemblyPath);
            }
            // Returning null lets the runtime report the load failure as usual.
            return null;
        }

        /// <summary>
        /// The page shown was disabled when the main window closed, which comes first.
        /// </summary>
        void Application_Exit(object sender, ExitEventArgs e) {
            CLIInfinity.CLILogger.SetLogLevel("Df0W");
            CLIInfinity.CLILogger.Destroy();
            ToastNotificationManagerCompat.History.Clear();
        }

        void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            HandleException(e.Exception);
            // Marking it handled stops WPF's default termination; HandleException performs the
            // shutdown itself.
            e.Handled = true;
        }

        /// <summary>
        /// Non-null while the crash dialog is open, so an exception raised meanwhile is logged but
        /// opens no second dialog.
        /// </summary>
        private Windows.GenericPopup? _crashPopup;
        void HandleException(Exception exception) {
            Console.WriteLine("Drarario Exception: " + exception?.ToString());
            // A blank line separates log entries.
            WriteFile(" ");
            // "hh" is the 12-hour clock with no AM/PM marker.
            WriteFile(DateTime.Now.ToString("dddd, MMM dd yyyy, hh:mm:ss"));
            WriteFile($"{exception!.Message}"); 
            WriteFile($"{exception.StackTrace}");
            WriteFile($"{exception.Source}");

            if (exception.InnerException != null) {
                WriteFile($"Inner exception: ");
                WriteFile($"{exception.InnerException.Message}");
                WriteFile($"{exception.InnerException.StackTrace}");
                WriteFile($"{exception.InnerException.Source}");
            }

            if (_crashPopup == null) {
                _crashPopup = new Windows.GenericPopup(FenraNor.Windows.GenericPopup.PopupType.QUESTION) {
                    Question = "Unexpected Error Occurred",
                    Message = "Would you like to send a crash report?"
                };
                _crashPopup.ShowDialog();
                // DialogResult is null when the dialog closes without a choice; only true opens
                // the default mail client with exception and hardware details.
                if (_crashPopup.DialogResult != null) {
                    if ((bool)_crashPopup.DialogResult)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@drarario.example?subject=Crash Report&body=" + Utils.GetExceptionInfo(exception) + Utils.GetHardwareInformation()) { UseShellExecute = true });
                }
                // Shutdown happens whatever the answer was.
                Current.Shutdown();
                ToastNotificationManagerCompat.History.Clear();
                _crashPopup = null;
            }
        }

        /// <summary>
        /// Opens and closes the file on every call, so each message is appended as one line and
        /// flushed immediately.
        /// </summary>
        public static void WriteFile(string message) {
            string appDir;
            try {
                appDir = global::Windows.Storage.ApplicationData.Current.LocalFolder.Path;
            } catch(Exception) {
                // Used when the packaged local folder is unavailable.
                appDir = System.Windows.Forms.Application.LocalUserAppDataPath;
            }
            if (!System.IO.Directory.Exists(appDir))
                System.IO.Directory.CreateDirectory(appDir);

            // FileMode.Append creates Log.txt if it is missing and writes at its end.
            using (System.IO.FileStream stream = System.IO.File.Open(System.IO.Path.Combine(appDir, "Log.txt"), System.IO.FileMode.Append)) {
                using (System.IO.StreamWriter fileWriter = new System.IO.StreamWriter(stream)) {
                    fileWriter.WriteLine(message);
                }
            }
        }

    }
}
