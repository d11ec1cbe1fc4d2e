namespace FenraNorLib;

/// <summary>
/// Decoder device model (type id 1): receives video, so it takes the first place of a video
/// connection with an encoding device.
/// </summary>
public class Decoder : MidaBexDevice
{
    /// <summary>
    /// Number of display outputs; Decode.OutMode holds one digit per display.
    /// </summary>
    public int DisplayCount = 1;

    public Decoder()
    {
        HasAudioLink = false;
        HasVideoLink = true;
        Settings = new DeviceSettings
        {
            Decode = new DecodeCapability()
        };
        TypeID = 1;
        ConfigureInitialSettings();
    }
}
