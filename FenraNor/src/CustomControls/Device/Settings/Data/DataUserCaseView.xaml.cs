/*
 * Shows channel help cards and expands one on click. Clicking a card stores its Model in
 * SelectedCardModel, whose setter raises change notifications and fades ExpandedOverlay in. The
 * unselect button clears the selection and hides the overlay at once. IsExpanded is derived from
 * the selection and is never set directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace FenraNor.CustomControls.Device.Settings.Data
{
    public partial class DataUserCaseView : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        private FenraNor.Models.DataChannelHelpFlowModel _selectedCardModel;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public FenraNor.Models.DataChannelHelpFlowModel SelectedCardModel
        {
            get => _selectedCardModel;
            set
            {
                if (_selectedCardModel != value)
                {
                    _selectedCardModel = value;
                    OnPropertyChanged();
                    // IsExpanded has no setter of its own, so its change is raised here whenever
                    // the selection changes.
                    OnPropertyChanged(nameof(IsExpanded));
                    // Opening fades to 1 over 250 ms, and closing passes 0 ms, which takes the
                    // immediate path in AnimateOpacity. Switching from one card to another keeps
                    // IsExpanded true and starts a fresh fade to 1.
                    AnimateOpacity(ExpandedOverlay, IsExpanded ? 1 : 0, IsExpanded ? 250 : 0);
                }
            }
        }

        public bool IsExpanded => SelectedCardModel != null;

        public DataUserCaseView()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void DataChannelHelpCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataChannelHelpCard card)
            {
                // Clicking the already selected card changes nothing; a card whose Model is null
                // closes the overlay like the unselect button does.
                SelectedCardModel = card.Model;
            }
        }

        private void UnselectButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedCardModel = null;
        }

        private void AnimateOpacity(UIElement element, double to, double durationMs = 250)
        {
            if (element == null) return;

            // Zero duration stops any running fade and sets the value directly with no animation.
            if (durationMs == 0)
            {
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = to;
                return;
            }

            // With FillBehavior.Stop, the opacity returns to its base value when the fade ends,
            // which is why the Completed handler writes the target as the base value.
            var animation = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                FillBehavior = FillBehavior.Stop
            };
            // A removed fade still completes, so one cut short by closing leaves the opacity alone.
            animation.Completed += (s, e) => { if (IsExpanded) element.Opacity = to; };
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
    }
}
