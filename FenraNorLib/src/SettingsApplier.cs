using System.Text.Json.Nodes;

namespace FenraNorLib
{
    /// <summary>
    /// Keeps a device's settings view from jumping back: each command sent to the device adds a
    /// skip, and a status report that may still carry the state from before the command is passed
    /// over while a skip is left. A report passed over is kept, so ApplyLastSettings can apply it
    /// once no skip is left.
    /// </summary>
    public class SettingsApplier
    {
        private int _skip = 0;

        private string[] _lastValues;

        private JsonObject _lastJson;

        public void IncrementSkip()
        {
            _skip++;
        }

        public void ResetSkip()
        {
            _skip = 0;
        }

        public void SetLastSettings(string[] values, JsonObject json)
        {
            _lastValues = values;
            _lastJson = json;
        }

        public void ResetLastSettings()
        {
            _lastValues = null;
            _lastJson = null;
        }

        /// <summary>
        /// Applies the report last passed over, when there is one and no skip is left. Returns
        /// true when it was applied.
        /// </summary>
        public bool ApplyLastSettings(MidaBexDevice device)
        {
            if (_lastValues == null || _skip > 0)
                return false;

            string[] values = _lastValues;
            JsonObject json = _lastJson;
            ResetLastSettings();
            device.UpdateSettings(values, json);
            return true;
        }

        /// <summary>
        /// A device that streams, or a remote device that sends real-time reports, reports often
        /// enough that a report may cross a command on the way: one such report is passed over per
        /// skip. An idle device without real-time reports answers with its current state, so its
        /// report is applied and the skips left are dropped.
        /// </summary>
        public bool IsAllowedToUpdate(bool isStreaming, bool hasRealTimeReports)
        {
            if (!isStreaming && !hasRealTimeReports)
            {
                _skip = 0;
                return true;
            }

            if (_skip > 0)
            {
                _skip--;
                return false;
            }

            return true;
        }
    }
}
