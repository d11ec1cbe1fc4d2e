/*
 * Hosts a data channel's view and binds it to the given model, which also stays reachable through
 * the Model field.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    public partial class DataChannelControl : UserControl
    {
        public DataChannelModel Model;

        public DataChannelControl(DataChannelModel model)
        {
            InitializeComponent();
            Model = model;
            DataContext = model;
        }
    }
}
