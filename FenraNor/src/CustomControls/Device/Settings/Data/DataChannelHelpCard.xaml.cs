/*
 * Shows one help entry for a data channel. Until Model is set, the control is its own DataContext,
 * so XAML bindings resolve against the control. A non-null Model then becomes the DataContext
 * instead, and a later null keeps the last model.
 */
using FenraNor.Models;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls.Device.Settings.Data
{
    /// <summary>
    /// Interaction logic for DataChannelHelpCard.xaml
    /// </summary>
    public partial class DataChannelHelpCard : UserControl
    {
        public DataChannelHelpCard()
        {
            InitializeComponent();

            this.DataContext = this;
        }

        public DataChannelHelpFlowModel Model
        {
            get => (DataChannelHelpFlowModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(
                "Model",
                typeof(DataChannelHelpFlowModel),
                typeof(DataChannelHelpCard),
                new PropertyMetadata(null, (d, e) =>
                {
                    // This inline change callback does the same work as DataChannelCard's
                    // OnModelChanged.
                    if (d is DataChannelHelpCard userControl)
                    {
                        if (e.NewValue is DataChannelHelpFlowModel model)
                        {
                            userControl.DataContext = model;
                        }
                    }
                }));
    }
}
