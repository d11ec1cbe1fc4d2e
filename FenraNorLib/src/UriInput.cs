namespace FenraNorLib
{
    /// <summary>
    /// A video source of an encoder: a hardware input or a user-added address, with an optional
    /// display name.
    /// </summary>
    public class UriInput
    {
        public string Address { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsHardware { get; set; }
    }
}
