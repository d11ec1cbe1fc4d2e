/*
 * One encode input's name, aspect ratio, resolution and frame rate, with defaults.
 */
namespace FenraNorLib
{
    public class EncodeInput
    {
        public int? AspectRatio { get; set; }
        public int Resolution { get; set; } = 10;
        public int Framerate { get; set; } = 30;
        public string Name { get; set; } = "";
    }
}
