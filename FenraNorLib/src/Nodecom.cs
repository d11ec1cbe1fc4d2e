namespace FenraNorLib;

/// <summary>
/// Audio device model (type id 3, "Audio"): links to other devices by audio only.
/// </summary>
public class Nodecom : MidaBexDevice
{
    public Nodecom()
    {
        HasAudioLink = true;
        HasVideoLink = false;
        Settings = new DeviceSettings
        {
            Audio = new AudioCapability()
        };
        TypeID = 3;
        ConfigureInitialSettings();
    }
}
