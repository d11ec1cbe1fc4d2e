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

            // The card is its own DataContext until a non-null Model is assigned.
            this.DataContext = this;
        }

        public DataChannelHelpModel Model
        {
            get => (DataChannelHelpModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(
                "Model",
                typeof(DataChannelHelpModel),
                typeof(DataChannelHelpCard),
                new PropertyMetadata(null, (d, e) =>
                {
                    if (d is DataChannelHelpCard userControl)
                    {
                        // The model then replaces the card as DataContext. Clearing Model back to
                        // null does not restore the card.
                        if (e.NewValue is DataChannelHelpModel model)
                        {
                            userControl.DataContext = model;
                        }
                    }
                }));
    }
}
