/*
 * Drives an interactive diagram of how data moves from a robot through edge, network and local
 * stages to user apps. The constructor builds a fixed list of five stages with CreateModel, binds
 * the control to itself and shows the first stage. Hovering a stage label calls
 * StageLabel_MouseEnter, which swaps CurrentModel to that stage so its channel list is rebound
 * through PropertyChanged. It also restyles the five labels so that only the hovered one is
 * emphasized. The stage order in Flows and in the label array must match, because a label's Id
 * indexes both.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FenraNor.Models;

namespace FenraNor.CustomControls.Device.Settings.Data
{
    /// <summary>
    /// One stage of the diagram: a display name and the channels shown when that stage is hovered.
    /// It raises no change notifications, so later edits to Name or a replaced DataChannels are not
    /// shown, while adds and removes inside the ObservableCollection are.
    /// </summary>
    public class FlowModel
    {
        public string Name { get; set; }
        public ObservableCollection<DataChannelHelpFlowModel> DataChannels { get; set; }
    }

    /// <summary>
    /// Interaction logic for DataFlowDiagram.xaml
    /// </summary>
    public partial class DataFlowDiagram : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for the stage whose channels are on display; it holds Flows[0] after
        /// construction.
        /// </summary>
        private FlowModel _currentModel;
        public FlowModel CurrentModel
        {
            get => _currentModel;
            set
            {
                // This is a reference comparison, so hovering the stage that is already shown
                // raises no PropertyChanged.
                if (_currentModel != value)
                {
                    _currentModel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Filled once in the constructor. It raises no change notification, so replacing the
        /// collection later would not reach existing bindings.
        /// </summary>
        public ObservableCollection<FlowModel> Flows { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the CurrentModel setter passes
        /// no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public DataFlowDiagram()
        {
            InitializeComponent();

            // The control is its own DataContext, so the XAML binds to Flows and CurrentModel on
            // this instance.
            DataContext = this;

            Flows = CreateModel();

            // Indexing the first stage relies on CreateModel returning a non-empty list. This
            // setter's PropertyChanged makes the robot stage's channels the initial view.
            CurrentModel = Flows[0];
        }

        private void WebUILine_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void UserUILine_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void TooltipPanel_MouseLeave(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// Builds the five stages in this order: robot, edge, network, local, user apps. The list
        /// index is the stage id used by StageLabel_MouseEnter and the order of its label array.
        /// Each stage except Network holds three channels, and the same index is the same path
        /// across stages: 0 is web UI, 1 is control, 2 is sensor.
        /// </summary>
        private ObservableCollection<FlowModel> CreateModel()
        {
            var result = new ObservableCollection<FlowModel>
            {
                new FlowModel
                {
                    Name = "IoT Robot",
                    DataChannels = new ObservableCollection<DataChannelHelpFlowModel>
                    {
                        new DataChannelHelpFlowModel
                        {
                            Title = "Web UI",
                            Protocol = "Web App on 192.168.1.10:8080",
                            Description = "Serves the robot's built-in web interface."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Control",
                            Protocol = "UDP on 192.168.1.10:8001",
                            Description = "Receives control commands from your app."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Sensor",
                            Protocol = "Serial on /dev/ttyTHS0@9600",
                            Description = "Sends real-time telemetry like GPS and motion data."
                        }
                    }
                },
                new FlowModel
                {
                    Name = "Nodesteam (Edge)",
                    DataChannels = new ObservableCollection<DataChannelHelpFlowModel>
                    {
                        new DataChannelHelpFlowModel
                        {
                            Title = "Channel 0",
                            Protocol = "TCP Client to 192.168.1.10:8080",
                            Description = "Connects to the robot's web app and relays UI access."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Channel 1",
                            Protocol = "UDP on 5600 to 192.168.1.10:8001",
                            Description = "Sends control packets from your app to the robot."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Channel 2",
                            Protocol = "Serial via /dev/ttyTHS0@9600",
                            Description = "Reads and forwards sensor data to another Drarario device."
                        }
                    }
                },
                new FlowModel
                {
                    Name = "Network",
                    DataChannels = new ObservableCollection<DataChannelHelpFlowModel>
                    {
                        new DataChannelHelpFlowModel
                        {
                            Title = "Direct",
                            Protocol = "UDP",
                            Description = "Establishes P2P links when possible using NAT traversal."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "UDP Server",
                            Protocol = "TURN over UDP",
                            Description = "Relays traffic via a server if direct connection fails."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "TCP Server",
                            Protocol = "TURN over TCP",
                            Description = "Relays traffic via a server if TCP enabled."
                        }
                    }
                },
                new FlowModel
                {
                    Name = "Drarario (Local)",
                    DataChannels = new ObservableCollection<DataChannelHelpFlowModel>
                    {
                        new DataChannelHelpFlowModel
                        {
                            Title = "Channel 0",
                            Protocol = "TCP Server on 9000",
                            Description = "Receives UI access requests from user apps."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Channel 1",
                            Protocol = "UDP on 9001 to 0:0 (auto-detect)",
                            Description = "Forwards commands from user apps to the Edge device."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Channel 2",
                            Protocol = "UDP on 9002 to 0:0 (auto-detect)",
                            Description = "Forwards telemetry to user apps over UDP."
                        }
                    }
                },
                new FlowModel
                {
                    Name = "User Apps",
                    DataChannels = new ObservableCollection<DataChannelHelpFlowModel>
                    {
                        new DataChannelHelpFlowModel
                        {
                            Title = "Web UI",
                            Protocol = "http://127.0.0.1:9000",
                            Description = "Displays the robot's UI in a browser."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Control",
                            Protocol = "UDP to 127.0.0.1:9001",
                            Description = "Sends signals and control commands."
                        },
                        new DataChannelHelpFlowModel
                        {
                            Title = "Sensor",
                            Protocol = "UDP to 127.0.0.1:9002",
                            Description = "Receives live robot telemetry for visualisation or logging."
                        }
                    }
                }
            };

            // Colors go by channel index, so the same path has the same color at every stage:
            // index 0 gets PrimaryHoverBrush, 1 gets HighlightOrangeDarkBrush and 2 gets
            // ErrorBrush. The as cast leaves Color null if a key is missing or holds another brush
            // type.
            foreach (var flow in result)
            {
                flow.DataChannels[0].Color = Application.Current.Resources["PrimaryHoverBrush"] as SolidColorBrush;
                flow.DataChannels[1].Color = Application.Current.Resources["HighlightOrangeDarkBrush"] as SolidColorBrush;
                // Every stage built above has three channels, so this guard only matters for a
                // stage cut to two; a stage with fewer than two would still throw on index 1.
                if (flow.DataChannels.Count > 2)
                {
                    flow.DataChannels[2].Color = Application.Current.Resources["ErrorBrush"] as SolidColorBrush;
                }
            }

            // Runs after the coloring loop, so the Network stage at index 2 ends with Color null
            // on every entry, undoing the colors just set.
            for (int i = 0; i < result[2].DataChannels.Count; i++)
            {
                result[2].DataChannels[i].Color = null;
            }

            return result;
        }

        /// <summary>
        /// Hover handler for the five stage labels. The sender's DataContext must be an
        /// IconLabelModel whose Id is 0 to 4; an Id outside that range throws from the Flows
        /// indexer. For example, entering the Network label with Id 2 shows Flows[2], bolds that
        /// label and dims labels 0, 1, 3 and 4.
        /// </summary>
        private void StageLabel_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is StackPanel panel && panel.DataContext is IconLabelModel item)
            {
                CurrentModel = Flows[item.Id];
                // These three values are the emphasized style; the loop below writes the dimmed
                // style to every other label.
                item.FontWeight = FontWeights.Bold;
                item.Foreground = Application.Current.Resources["Light87Brush"] as SolidColorBrush;
                item.IconForeground = Application.Current.Resources["HighlightGreenDarkBrush"] as SolidColorBrush;

                // Same order as Flows, so position i here is stage i; reordering either list
                // breaks the match between a label and its channels.
                var labels = new[] { RobotLabel, EdgeAppLabel, NetworkLabel, LocalAppLabel, UserAppLabel };

                for (int i = 0; i < labels.Length; i++)
                { 
                    if (item.Id != i)
                    {
                        // Other labels are reset through their Content, not their DataContext, so
                        // a label whose Content is not an IconLabelModel keeps its old style.
                        if (labels[i].Content is IconLabelModel model)
                        {
                            model.FontWeight = FontWeights.Regular;
                            model.Foreground = Application.Current.Resources["Light60Brush"] as SolidColorBrush;
                            model.IconForeground = Application.Current.Resources["Light16Brush"] as SolidColorBrush;
                        }
                    }
                }
            }
        }
    }
}
