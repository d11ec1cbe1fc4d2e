/*
 * Lists four data channel states. The color converter shows Disabled with the neutral fallback
 * brush.
 */
namespace FenraNor.Models
{
    public enum ChannelStatus
    {
        Ready,
        Waiting,
        Error,
        Disabled,
    }
}
