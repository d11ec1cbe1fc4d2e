/*
 * Applies data-link messages to Settings.Data. A positional "DAT" message sets endpoint, serial
 * baud, port, latency and bitrates. Other messages may hand off to JSON configuration or to
 * real-time values.
 */
using System.Text.Json.Nodes;

namespace FenraNorLib;

public class NSData : MidaBexDevice
{
    public NSData()
    {
        HasAudioLink = false;
        HasVideoLink = false;
        HasDataLink = true;
        Settings = new DeviceSettings();
        TypeID = 9;
    }

    protected override bool SetValues(string[] values, JsonObject json, out bool hasApplied)
    {
        hasApplied = false;
        if (values == null)
        {
            return false;
        }

        bool isAllowedToUpdate = IsAllowedToUpdate();
        // hasApplied mirrors the update permission even when the tag check below fails, and field
        // 1 is read before that check.
        hasApplied = isAllowedToUpdate;
        
        SetVersion(values[1]);

        if (values[0] != "DAT")
        {
            return false;
        }

        // Fields 2 to 7 are endpoint, baud, port, latency, FEC level and status. Field 8 holds "in
        // out" bitrates; any other part count resets both to 0.
        if (values.Length >= 9 & isAllowedToUpdate)
        {
            string[] bitrates = values[8].Split(' ');

            Settings.Data ??= new DataCapability();

            ConfigureInitialSettings();

            // Clears the JSON form so Settings.Data holds only the positional values.
            Settings.Data.Json = null;
            Settings.Data.Endpoint = values[2];
            Settings.Data.SerialPortBaud = ParseInt(values[3], -1);
            Settings.Data.EndpointPort = ParseInt(values[4], -1);
            Settings.Data.Latency = ParseInt(values[5]);
            Settings.Data.FecLevel = ParseInt(values[6]);
            Settings.Data.Status = values[7];
            if (bitrates.Length == 2)
            {
                Settings.Data.BitrateIn = ParseInt(bitrates[0]);
                Settings.Data.BitrateOut = ParseInt(bitrates[1]);
            }
            else
            {
                Settings.Data.BitrateIn = 0;
                Settings.Data.BitrateOut = 0;
            }
        }
        else
        {
            if (values.Length >= 3 && values[2].StartsWith("ejs_") && isAllowedToUpdate)
            {
                ConfigureDataJson(json);
            }
            else if (json != null && json["rt"] != null)
            {
                JsonObject jsonObject = json["rt"] as JsonObject;
                // Real-time values apply only for a non-empty "rt" object with no "settings" key.
                // This is the only path that returns true.
                if (jsonObject != null && jsonObject.Count > 0 && json["settings"] == null)
                {
                    SetRealTimeValues(json["rt"].AsObject());
                    return true;
                }
            }
        }

        return false;
    }
}
