namespace FenraNorLib;

/// <summary>
/// Desktop software model (type id 5, "Software"): sends and receives video and audio, and links
/// by data (USB) to other desktops.
/// </summary>
public class DDesktop : MidaBexDevice
{
    public DDesktop()
    {
        HasAudioLink = true;
        HasVideoLink = true;
        HasDataLink = true;
        Settings = new DeviceSettings
        {
            Mode = VideoMode.ENCODE,
            Decode = new DecodeCapability(),
            Encode = new EncodeCapability(),
            Audio = new AudioCapability(),
            Data = new DataCapability()
        };
        TypeID = 5;
        ConfigureInitialSettings();
    }
}
