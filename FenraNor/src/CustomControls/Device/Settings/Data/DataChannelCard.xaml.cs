/*
 * Shows one data channel. Assigning the Model dependency property, from a binding or from the
 * second constructor, makes that model the control's DataContext, so the XAML binds straight to
 * it.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls.Device.Settings.Data
{
    // Inside the namespace, so it wins over FenraNor.CustomControls.DataChannelModel.
    using FenraNor.Models;

    /// <summary>
    /// Interaction logic for DataChannelCard.xaml
    /// </summary>
    public partial class DataChannelCard : UserControl
    {
        public DataChannelModel Model
        {
            get => (DataChannelModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(
                "Model",
                typeof(DataChannelModel),
                typeof(DataChannelCard),
                new PropertyMetadata(null, OnModelChanged));

        /// <summary>
        /// Runs whenever Model changes. Only a non-null model replaces the DataContext, so setting
        /// Model to null leaves the previous model bound.
        /// </summary>
        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DataChannelCard userControl)
            {
                if (e.NewValue is DataChannelModel model)
                {
                    userControl.DataContext = model;
                }
            }
        }

        public DataChannelCard()
        {
            InitializeComponent();
        }

        public DataChannelCard(DataChannelModel model)
        {
            InitializeComponent();
            Model = model;
            // Assigning Model already set the DataContext through OnModelChanged when model is not
            // null. This line also covers a null model, because the callback does not fire when
            // Model stays at its null default.
            this.DataContext = model;
        }
    }
}
