/*
 * Parses a headset's status messages into camera, torch, zoom and bitrate fields and into
 * single-input encode and audio settings. ParseCsv makes sure Encode exists, and from major
 * version 2 Audio too. It applies ConfigureInitialSettings defaults and then writes the fields by
 * fixed position.
 */
using System.Globalization;
using System.Linq;

namespace FenraNorLib;

public class Headset : MidaBexDevice
{
    public int InputMode = 1;

    public int Bitrate = 32;

    public int SelectedCamera;

    public bool IsTorchOn = false;

    public float ZoomLevel = 1f;

    public Headset()
    {
        HasAudioLink = true;
        HasVideoLink = true;
        Settings = new DeviceSettings
        {
            Mode = VideoMode.ENCODE
        };
        TypeID = 4;
    }


    protected override void ParseCsv(string[] values, bool canUpdate)
    {
        // Fields are indexed without length checks, so an "SHM" message must carry at least 12
        // fields, or 16 from major version 2.
        if (values[0] == "SHM")
        {
            Settings.Encode ??= new EncodeCapability();

            ConfigureInitialSettings();

            if (Settings.Mode == VideoMode.NONE)
                Settings.Mode = VideoMode.ENCODE;

            if (canUpdate)
                Bitrate = ParseInt(values[3], Bitrate);
            
            Settings.Encode.BitrateOut = ParseInt(values[5], Settings.Encode.BitrateOut);

            if (canUpdate)
            {
                // With no selection yet, one "Default" input is created; framerate and resolution
                // always go to the last entry.
                if (Settings.Encode.Selected == null)
                {
                    Settings.Encode.Selected = new();
                    Settings.Encode.Selected.Add(new EncodeInput());
                    Settings.Encode.Selected.Last().Name = "Default";
                }
                Settings.Encode.Selected.Last().Framerate = ParseInt(values[7], 30);

                if (!int.TryParse(values[8], out SelectedCamera))
                {
                    SelectedCamera = 0;
                }

                if (int.TryParse(values[9], out var torch))
                {
                    IsTorchOn = torch == 1;
                }

                if (!float.TryParse(values[10], NumberStyles.Float, CultureInfo.InvariantCulture, out ZoomLevel))
                {
                    ZoomLevel = 1f;
                }

                // Scales the received zoom: 0.5 becomes 6, and an unparsable field falls back to 1
                // and becomes 11.
                ZoomLevel = (ZoomLevel * 10f) + 1f;
                Settings.Encode.Selected.Last().Resolution = ApplyResolution(ParseInt(values[11], 10));
            }

            if (VersionArray[0] >= 2)
            {
                Settings.Encode.BitrateIn = ParseInt(values[12], Settings.Encode.BitrateIn);

                Settings.Audio ??= new AudioCapability();

                // Called again so that a newly created Audio gets its MaxConn default.
                ConfigureInitialSettings();

                if (canUpdate)
                {
                    Settings.Audio.Quality = ParseInt(values[13], 2);
                }

                Settings.Audio.BitrateIn = ParseInt(values[14], 0);
                Settings.Audio.BitrateOut = ParseInt(values[15], 0);
                return;
            }
        }
    }

    /// <summary>
    /// Fills a missing MaxConn with 1 on encode and audio, leaving set values and a null Settings
    /// alone.
    /// </summary>
    public override void ConfigureInitialSettings()
    {
        if (Settings == null)
        {
            return;
        }

        if (Settings.Encode != null)
        {
            Settings.Encode.MaxConn ??= 1;
        }

        if (Settings.Audio != null)
        {
            Settings.Audio.MaxConn ??= 1;
        }
    }
}
