/*
 * Helpers for support and sales contact, diagnostics and display formatting. The mail methods
 * build mailto URIs whose bodies are put together from template text, a software section and a
 * hardware section. Every line break in those bodies comes from GetNewLine, so the text is already
 * fit for a URI. The hardware text comes from WMI queries that all go through
 * RecordManagementCollection, which joins one formatted string per returned object. The remaining
 * methods are independent: they open links, turn dates into short age labels, read GPU load from
 * performance counters, check elapsed time and strip phone number punctuation.
 */
using CLIInfinity;
using FenraNor.Windows;
using FenraNorLib;
using System; 
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Windows.ApplicationModel;

namespace FenraNor
{

    /// <summary>
    /// Has only static members and holds no state, so any method can be called on its own in any
    /// order.
    /// </summary>
    class Utils
    {

        /// <summary>
        /// Runs on the thread pool, so the WMI queries behind the body do not block the caller's
        /// thread. The returned task completes once the shell has been asked to open the URI, not
        /// when the mail client closes.
        /// </summary>
        public static async Task OpenMailAgentWithSupportInfo()
        {
            await Task.Run(() =>
            {
                string subject = "Support Request - Drarario X Windows";
                // The body is assembled in a fixed order: the user-facing template first, then
                // software details, then the hardware section with its end marker.
                string body =  GetSupportEmailTemplateStart() + GetSoftwareInformation() + GetHardwareInformation();
                // The subject and body are not URL-encoded; line breaks come from GetNewLine,
                // which already returns percent-encoded CRLF.
                Process.Start(new ProcessStartInfo("mailto:support@vendor.example?subject=" + subject + "&body=" + body ) { UseShellExecute = true });
            });
        }

        /// <summary>
        /// Same subject as the detailed support mail, but no body is added, so no WMI queries are
        /// run.
        /// </summary>
        public static async Task OpenMailAgentForSupport()
        {
            await Task.Run(() =>
            {
                string subject = "Support Request - Drarario X Windows";
                Process.Start(new ProcessStartInfo("mailto:support@vendor.example?subject=" + subject ) { UseShellExecute = true });
            });
        }

        /// <summary>
        /// The body is only the sales template with bracketed placeholders, so no system
        /// information is gathered.
        /// </summary>
        public static async Task OpenMailAgentWithSalesInfo()
        {
            await Task.Run(() =>
            {
                string subject = "Sales Request - Drarario X Windows";
                string body =  GetSalesEmailTemplateStart();
                Process.Start(new ProcessStartInfo("mailto:sales@vendor.example?subject=" + subject + "&body=" + body ) { UseShellExecute = true });
            });
        }


        /// <summary>
        /// Passes the link to the shell. Any exception from Process.Start, such as having no
        /// handler for the link, ends in a modal OK popup owned by the main window instead of
        /// propagating.
        /// </summary>
        public static void NavigateToLink(string link)
        {
            try
            {
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
            catch (Exception)
            {
                new GenericPopup(GenericPopup.PopupType.OKAY)
                {
                    Question = "Unable to Open",
                    Message = "The application was unable to navigate " + "\"" + link + "\".",
                    Owner = MainWindow.Instance
                }.ShowDialog();
            }
        }

        /// <summary>
        /// Includes only one level of nesting: the outer exception and its immediate inner
        /// exception. Deeper inner exceptions are not followed.
        /// </summary>
        public static string GetExceptionInfo(Exception e)
        {
            // All text is built with percent-encoded newlines, so it fits into a mailto body
            // rather than plain text.
            return GetNewLine() + GetNewLine() +
                   "Drarario Exception:" +
                   GetNewLine() + GetNewLine() +
                   GetOuterException(e) + 
                   GetNewLine() + GetNewLine() +
                   GetInnerException(e);
        }
        /// <summary>
        /// Returns an empty string when there is no inner exception, so GetExceptionInfo then ends
        /// with the two line breaks after the outer block.
        /// </summary>
        private static string GetInnerException(Exception exception)
        {
            if (exception.InnerException != null)
            {
                return exception.InnerException.Message + GetNewLine() +
                        exception.InnerException.StackTrace + GetNewLine() +
                        exception.InnerException.Source + GetNewLine();

            }

            return "";
        }
        /// <summary>
        /// Gives the message, stack trace and source, each followed by an encoded line break. A
        /// null StackTrace or Source concatenates as empty text, so only the line break remains.
        /// </summary>
        private static string GetOuterException(Exception exception)
        {
            return exception.Message + GetNewLine() +
                exception.StackTrace + GetNewLine() +
                exception.Source + GetNewLine();

        }

        public static string GetNewLine()
        {
            // Percent-encoded CR LF, so every line break survives inside a mailto URI.
            return "%0D%0A";
        }

        /// <summary>
        /// The bracketed fields are placeholders for the user to replace in their mail client. The
        /// bullet characters are not percent-encoded, unlike the line breaks.
        /// </summary>
        public static string GetSalesEmailTemplateStart()
        {
            return "Dear Sales Team, " +
                GetNewLine() + GetNewLine() +
                "I am writing to request the setup of a new account. Please find the necessary details below:" +
                GetNewLine() + GetNewLine() +
                " • Email Address: [Your Email Address]" +
                GetNewLine() + GetNewLine() +
                " • Phone Number: [Your Phone Number]" +
                GetNewLine() + GetNewLine() +
                " • First and Last Name: [Your First and Last Name]" +
                GetNewLine() + GetNewLine() +
                " • Nominated Company Group: [Name of Group if known]" +
                GetNewLine() + GetNewLine() + GetNewLine() +
                "I understand that this information will be used to create my account and deliver the software key." +
                GetNewLine() + GetNewLine() +
                "Best Regards, " + GetNewLine() +
                "[Your Name]" +
                GetNewLine() + GetNewLine();
        }

        /// <summary>
        /// Starts the detailed support body. GetSoftwareInformation adds three line breaks of its
        /// own before its header, separating this text from the generated data.
        /// </summary>
        public static string GetSupportEmailTemplateStart() {
            return "Dear Support Team, " +
            GetNewLine() + GetNewLine() +
            "I'm experiencing an issue with the application and need your assistance. Here's a detailed description of the issue:" + 
            GetNewLine() + GetNewLine() +
            "[Please describe the issue in as much detail as possible, including what you were trying to do when the issue occurred and any specific error messages you saw.]" +
            GetNewLine() + GetNewLine() +
            "Best Regards, " + GetNewLine() +
            "[Your Name]" +
            GetNewLine() + GetNewLine();
        }

        /// <summary>
        /// Produces the OS line, which already holds a second Memory line, then the processor and
        /// GPU lines. It closes with the end marker that finishes the support body.
        /// </summary>
        public static string GetHardwareInformation()
        {

            return "-------------------- HARDWARE_INFORMATION --------------------" +
                GetNewLine() + GetNewLine() +
                GetOSInfo() + GetNewLine() +
                GetProcessorInfo() + GetNewLine() +
                GetGPUInfo() + GetNewLine() + 
                GetNewLine() +
                "------------- END_OF_GENERATED_INFORMATION -------------" +
                GetNewLine() + GetNewLine();            
        }

        /// <summary>
        /// The serial is read from DataManager.Instance each time this is built, so the mail shows
        /// the value held at that moment.
        /// </summary>
        public static string GetSoftwareInformation()
        {
            return 
                GetNewLine() +
                GetNewLine() +
                GetNewLine() +
                "-------------------- SOFTWARE_INFORMATION --------------------" +
                GetNewLine() + GetNewLine() +
                "Application: Drarario X Windows" +
                GetNewLine() +
                "Version: " + GetSoftwareVersion() +
                GetNewLine() +
                "License Serial: " + DataManager.Instance.Serial +
                GetNewLine() + GetNewLine();
        }

        /// <summary>
        /// Package.Current throws when the process has no package identity, and the catch then uses
        /// the ProductVersion of the executing assembly instead.
        /// </summary>
        public static string GetSoftwareVersion()
        {
            try
            {
                var version = Package.Current.Id.Version;
                return string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
            }
            catch(Exception)
            {
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
                return version.Substring(0, version.Length - 2);
            }
        }

        /// <summary>
        /// The fallback branch returns the same string as GetSoftwareVersion's fallback.
        /// </summary>
        public static string GetSoftwareVersionWithoutRevision()
        {
            try
            {
                var version = Package.Current.Id.Version;
                // Same as GetSoftwareVersion but omits the revision in the packaged case.
                return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            catch (Exception)
            {
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
                return version.Substring(0, version.Length - 2);
            }
        }

        /// <summary>
        /// Lists each video controller with its driver version. When there are several controllers,
        /// each one is wrapped in brackets.
        /// </summary>
        private static string GetGPUInfo()
        {
            return "GPUs: " + RecordManagementCollection("select * from Win32_VideoController",
                (obj) => {
                    return string.Format("{0}, Driver Version - {1}", obj["Name"], obj["DriverVersion"]);
                });
        }

        /// <summary>
        /// Runs the Win32_OperatingSystem query twice: once for caption and version, and once for
        /// the memory figures.
        /// </summary>
        private static string GetOSInfo()
        {
            return "OS: " + RecordManagementCollection("select * from Win32_OperatingSystem",
                (obj) => {
                    return string.Format("{0}, Version - {1}", obj["Caption"], obj["Version"]);
                }) + GetNewLine() +
                   "Memory: " + RecordManagementCollection("select * from Win32_OperatingSystem",
                (obj) => {

                    // WMI reports both memory values in kilobytes; dividing twice by 1024 gives
                    // GB. For example, 16777216 KB total with 4194304 KB free gives 16.0 GB and
                    // 75% used.
                    var totalMemoryKB = ((UInt64)obj["TotalVisibleMemorySize"]);
                    var freeMemoryKB = ((UInt64)obj["FreePhysicalMemory"]);

                    var usedMemoryGB = (float)(totalMemoryKB - freeMemoryKB) / 1024.0f / 1024.0f;
                    var totalMemoryGB = ((float)totalMemoryKB) / 1024.0f / 1024.0f;
                    // The int cast truncates rather than rounds. For example, 74.9% used shows as
                    // 74%.
                    var usagePercent = ((int)((usedMemoryGB / totalMemoryGB) * 100.0f));
                    return string.Format("Total({0:F1}GB), Used({1}%)", totalMemoryGB, usagePercent);
                });
        }
        
        private static string GetProcessorInfo()
        {
            return "Processors: " + RecordManagementCollection("select * from Win32_Processor",
                (obj) => {
                    return string.Format("{0}", obj["Name"]);
                });
        }

        /// <summary>
        /// Usually one Win32_ComputerSystem object is returned, giving the bare manufacturer.
        /// Several results would come back bracketed.
        /// </summary>
        public static string GetComputerSystemManufacturer()
        {
            return RecordManagementCollection("select * from Win32_ComputerSystem",
                (obj) => {
                    return string.Format("{0}", obj["Manufacturer"]);
                });
        }

        /// <summary>
        /// Follows the same pattern as GetComputerSystemManufacturer, but reads the Model property.
        /// </summary>
        public static string GetComputerSystemModel()
        {
            return RecordManagementCollection("select * from Win32_ComputerSystem",
                (obj) => {
                    return string.Format("{0}", obj["Model"]);
                });
        }

        /// <summary>
        /// Runs a WMI query and joins one formatted string per object. A single object is returned
        /// bare; several are each wrapped in brackets and separated by commas, as "[ a ], [ b ]".
        /// No results give an empty string.
        /// </summary>
        private static string RecordManagementCollection(string managementQuery,  Func<ManagementObject, string> onObjectInfo)
        {
            // Both declarations are using declarations, so the searcher and the result collection
            // are disposed when the method returns.
            using var searcher = new ManagementObjectSearcher(managementQuery);
            using var collection = searcher.Get();
            string info = "";
            // The single-result branch exists so that a lone object, such as the only OS, appears
            // without brackets.
            if (collection.Count == 1) {
                   
                foreach (ManagementObject obj in collection)
                {
                    info += onObjectInfo(obj);
                }
            }
            else
            {
                int count = 0;
                foreach(ManagementObject obj in  collection)
                {
                    count++;
                    info += "[ " + onObjectInfo(obj) + " ]";
                    // A separator is added after every object except the last, found by comparing
                    // the running count with the collection's Count.
                    if(count != collection.Count)
                    {
                        info += ", ";
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Returns the age of a parseable date as a short label such as "2yr", "3mo", "5d", "4h" or
        /// "12m". Anything under a minute gives "Now"; an unparseable string gives "". Months are
        /// counted as 30 days and years as 365.25.
        /// </summary>
        public static string GetDateComparisonInReadableFormat(string date)
        {
            // Parsing uses the current culture's date formats. Text that cannot be parsed gives an
            // empty string instead of throwing.
            if(!DateTime.TryParse(date, out DateTime datetime))
            {
                return "";
            }

            // A date in the future gives a negative span. It then fails every threshold below and
            // returns "Now".
            var timeSpan = DateTime.Now - datetime;

            string getStringEnding(int count, string type)
            {
                return string.Format("{0}{1}", count, type);
            }

            // Thresholds are checked from the largest unit down, and each count is truncated. For
            // example, 400 days gives "1yr", 45 days gives "1mo" and 30 hours gives "1d".
            if (timeSpan.TotalDays >= 365.25)
            {
                return getStringEnding((int)(timeSpan.TotalDays / 365.25), "yr");
            }
            else if (timeSpan.TotalDays >= 30.0)
            {
                return getStringEnding((int)(timeSpan.TotalDays / 30.0), "mo");
            }
            else if (timeSpan.TotalHours >= 24.0)
            {
                return getStringEnding((int)(timeSpan.TotalHours / 24.0), "d");
            }
            else if (timeSpan.TotalMinutes >= 60.0)
            {
                return getStringEnding((int)(timeSpan.TotalMinutes / 60.0), "h");
            }
            else if (timeSpan.TotalSeconds >= 60.0)
            {
                return getStringEnding((int)(timeSpan.TotalSeconds / 60.0), "m");
            }

            return "Now";
        }

        /// <summary>
        /// Sums the "Utilization Percentage" counters of every 3D GPU engine instance. Any failure,
        /// such as a missing counter category, gives 0.
        /// </summary>
        public static float GetGPUUsage()
        {
            try
            {
                // Instance names in this category end with the engine type. Only 3D and video
                // decode engines are selected by suffix below.
                var category = new PerformanceCounterCategory("GPU Engine");
                string[] instanceNames = category.GetInstanceNames();

                List<PerformanceCounter> countersVideoDecode = new List<PerformanceCounter>();
                List<PerformanceCounter> counters3D = new List<PerformanceCounter>();

                var graphicsUsage = 0.0f;
                var videoDecodeUsage = 0.0f;

                foreach (string counterName in instanceNames)
                {
                    if (counterName.EndsWith("engtype_3D"))
                    {
                        foreach (PerformanceCounter counter in category.GetCounters(counterName))
                        {
                            // Each matching instance exposes several counters, and only the
                            // utilization counter is kept.
                            if (counter.CounterName == "Utilization Percentage")
                                counters3D.Add(counter);
                        }
                    }
                    else if (counterName.EndsWith("engtype_VideoDecode"))
                    {
                        foreach (PerformanceCounter counter in category.GetCounters(counterName))
                        {
                            if (counter.CounterName == "Utilization Percentage")
                                countersVideoDecode.Add(counter);
                        }
                    }


                }

                // The first NextValue on a rate counter always reads 0, so each counter is primed
                // once, a second before the value that is summed is read.
                counters3D.ForEach(x => { var nextValue = x.NextValue(); });
                // Blocks the calling thread for one second between priming and reading the 3D
                // counters.
                System.Threading.Thread.Sleep(1000);
                counters3D.ForEach(x => { graphicsUsage += x.NextValue(); });

                countersVideoDecode.ForEach(x => { var nextValue = x.NextValue(); });
                countersVideoDecode.ForEach(x => { videoDecodeUsage += x.NextValue(); });


                // Only the 3D total is returned. Because the readings are summed across engines,
                // the result can be above 100.
                return graphicsUsage;
            }
            catch
            {
                // The bare catch also covers a missing category and access failures. In all such
                // cases 0 is returned, so a real 0% load cannot be told apart from a failure.
                return 0.0f;
            }
        }

        /// <summary>
        /// Compares against DateTime.Now on the local clock, so time is expected to be local. For
        /// example, with time 12:00:00 and seconds 30, the result is true only after 12:00:30.
        /// </summary>
        public static bool HasTimePassed(int seconds, DateTime time)
        {
            // Strictly later: exactly at time plus the given seconds, this is still false.
            return DateTime.Now > time.AddSeconds( seconds);
        }

        /// <summary>
        /// Null or empty input gives an empty string.
        /// </summary>
        public static string FormatPhoneNumber(string phoneNumber)
        {
            if(String.IsNullOrEmpty(phoneNumber))
            {
                return "";
            }

            // Only spaces, hyphens, parentheses and dots are removed, so "(555) 123-4567" becomes
            // "5551234567"; a leading "+" and any other characters are kept.
            return phoneNumber.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "").Replace(".", "").Trim();
   
        }
    }
}
