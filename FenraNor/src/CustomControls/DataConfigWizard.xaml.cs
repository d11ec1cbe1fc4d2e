using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using FenraNor.Settings;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Shows the channels of the selected device's multi-channel data settings
    /// (DataCapability.Json), one DataChannelCard each, beside the data channel help. The channels
    /// are the "cns" array of that JSON. Each entry reads "typ" (tcp_client, tcp_server, udp or
    /// serial), "name", "src" and "dst" (the local and the remote end), "on" where the channel can
    /// be switched, and the live "st" (state), "rx", "tx" and "err".
    /// </summary>
    public partial class DataConfigWizard : Window
    {
        private readonly DeviceSettingsViewModel _viewModel;

        public ObservableCollection<Models.DataChannelModel> Channels { get; } = new ObservableCollection<Models.DataChannelModel>();

        public DataConfigWizard(DeviceSettingsViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = this;
            Refresh();
        }

        /// <summary>
        /// The number of channels in the JSON; 0 when it is null or holds no "cns" array.
        /// </summary>
        public static int GetChannelCount(string json)
        {
            return GetChannels(json)?.Count ?? 0;
        }

        public int GetChannelsCount()
        {
            return Channels.Count;
        }

        /// <summary>
        /// Reads the device's JSON again. Cards already shown are updated in place, so they keep
        /// their selection; extra channels are added and missing ones removed from the end.
        /// </summary>
        public void Refresh()
        {
            JsonArray channels = GetChannels(_viewModel.SelectedDevice?.Settings?.Data?.Json) ?? new JsonArray();
            while (Channels.Count > channels.Count)
            {
                Channels.RemoveAt(Channels.Count - 1);
            }

            for (int i = 0; i < channels.Count; i++)
            {
                JsonNode entry = channels[i];
                Models.DataChannelModel channel = i < Channels.Count ? Channels[i] : new Models.DataChannelModel();
                channel.Id = i.ToString();
                channel.IdText = "Channel " + i;
                channel.Name = entry?["name"]?.ToString() ?? "";
                string type = entry?["typ"]?.ToString();
                channel.Type = type == null ? "" : type + ":";
                channel.InfoTitle1 = "from";
                channel.InfoValue1 = entry?["src"]?.ToString() ?? "";
                channel.InfoTitle2 = "to";
                channel.InfoValue2 = entry?["dst"]?.ToString() ?? "";
                // State is set before the card can read Status, which needs it.
                channel.State = entry?["st"]?.ToString() ?? "Waiting";
                channel.Rx = entry?["rx"]?.ToString() ?? "0";
                channel.Tx = entry?["tx"]?.ToString() ?? "0";
                channel.Error = entry?["err"]?.ToString();
                string isOn = entry?["on"]?.ToString();
                channel.HasIsOn = isOn != null;
                channel.IsOn = isOn == "true" || isOn == "1";
                if (i == Channels.Count)
                {
                    Channels.Add(channel);
                }
            }
        }

        private static JsonArray GetChannels(string json)
        {
            return json == null ? null : JsonNode.Parse(json)?["cns"] as JsonArray;
        }
    }
}
