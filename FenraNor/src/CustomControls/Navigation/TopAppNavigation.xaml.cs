/*
 * Top navigation bar: clicking a nav item raises NavViewChanged with the matching view, and the
 * bar also hosts a step-by-step onboarding popup. Five OnboardingModel pages in fixed order are
 * each tied to a nav item in the constructor and told their neighbours' titles.
 * _currentOnboardingIndex is the shared cursor: Next and Previous clicks move it within bounds,
 * and PreparePopup rebinds the popup and slides Indicator under that page's item.
 * ShowOnboardingIfNeededAsync opens the tour after a delay for a user whose stored onboarding
 * version is empty or not greater than the minimum, then records the current version and saves.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FenraNor.Utilities;
using MainWindow = FenraNor.MainWindow;

namespace FenraNor.CustomControls.Navigation
{
    public partial class TopAppNavigation
    {
        /// <summary>
        /// Values passed through NavViewChanged; Home matches videoNavItem and Canvas matches
        /// connectionsNavItem.
        /// </summary>
        public enum NavView
        {
            Home,
            Contacts,
            Canvas,
            Account,
            Support
        }

        public delegate void NavViewChangedEventHandler(NavView navView);

        public event NavViewChangedEventHandler NavViewChanged;

        /// <summary>
        /// Index of the page shown in the popup; GoToAnotherPage keeps it within 0..Count-1, and
        /// OpenNavigationOnboarding resets it to 0.
        /// </summary>
        private int _currentOnboardingIndex;

        /// <summary>
        /// Order matters: the constructor assigns targets by index 0..4 and derives PreviousText
        /// and NextText from neighbours. HasPrevious and HasNext are set by hand to match the first
        /// and last positions.
        /// </summary>
        private readonly List<OnboardingModel> _onboardingModels = new()
        {
            new OnboardingModel
            {
                Title = "Home",
                Description =
                    "The Home view allows you to seamlessly connect your device to other online devices and personalize your settings to suit your specific needs, ensuring an optimal streaming experience. Additionally, you can view real-time video streams from your connected sources, allowing you to monitor and interact with your devices effortlessly.",
                HasPrevious = false,
                HasNext = true
            },
            new OnboardingModel
            {
                Title = "Contacts",
                Description =
                    "In the Contacts view, devices are displayed in a comprehensive list, complete with a Favourites section and Recent activity. Manage all devices within the group, including their settings and connections, apply filters and sorting to streamline your view, and access pro tips to learn more about features and functionality.",
                HasPrevious = true,
                HasNext = true
            },
            new OnboardingModel
            {
                Title = "Canvas",
                Description =
                    "The Canvas view provides a dynamic visual workspace where you can create groups on a canvas and drag and drop devices into groups on the canvas. Create presets to quickly view and manage only the devices needed for each operation. Additionally, drag connections to link devices on the canvas and manage device settings with a simple click on each device.",
                HasPrevious = true,
                HasNext = true
            },
            new OnboardingModel
            {
                Title = "Account",
                Description =
                    "The Account section allows you to manage your personal and account information, and preferences, including media, connections, and other preferences. Access and review the privacy policy and terms and conditions, and securely log out when needed. Stay in control of your account and preferences with ease.",
                HasPrevious = true,
                HasNext = true
            },
            new OnboardingModel
            {
                Title = "Support",
                Description =
                    "The Support section is your go-to place for help and support regarding the application. Access FAQs, guides, and contact support for any issues or questions you may have. We're here to ensure you have the best experience possible.",
                HasPrevious = true,
                HasNext = false
            }
        };

        public TopAppNavigation()
        {
            InitializeComponent();

            // Targets can only be set after InitializeComponent has created the named nav items.
            _onboardingModels[0].Target = videoNavItem;
            _onboardingModels[1].Target = contactsNavItem;
            _onboardingModels[2].Target = connectionsNavItem;
            _onboardingModels[3].Target = userAccountNavItem;
            _onboardingModels[4].Target = helpNavItem;

            // Example: page 2 (Canvas) gets PreviousText "Contacts" and NextText "Account". The
            // first page gets no PreviousText and the last gets no NextText.
            for (var i = 0; i < _onboardingModels.Count; i++)
            {
                if (i > 0)
                {
                    _onboardingModels[i].PreviousText = _onboardingModels[i - 1].Title;
                }

                if (i < _onboardingModels.Count - 1)
                {
                    _onboardingModels[i].NextText = _onboardingModels[i + 1].Title;
                }
            }

            // Binds the first page without positioning Indicator; PreparePopup does that when the
            // popup is opened.
            OnboardingPopup.DataContext = _onboardingModels[_currentOnboardingIndex];
        }

        private void GoToAnotherPage(bool isForward)
        {
            if (isForward)
            {
                // At either end the index stays put, but PreparePopup still runs and rebinds the
                // same page.
                if (_currentOnboardingIndex < _onboardingModels.Count - 1)
                {
                    _currentOnboardingIndex++;
                }
            }
            else
            {
                if (_currentOnboardingIndex > 0)
                {
                    _currentOnboardingIndex--;
                }
            }

            PreparePopup();
        }

        private void PreparePopup()
        {
            OnboardingPopup.DataContext = _onboardingModels[_currentOnboardingIndex];

            // Target X relative to NavParent, truncated to int. Example: target at global X 500,
            // NavParent at 100, width 81 gives 400 + 81/2 = 440 through integer division, so
            // Indicator's left edge sits near the target's centre.
            var targetXPosition =
                (int)(UiUtils.GetGlobalPosition(_onboardingModels[_currentOnboardingIndex].Target).X -
                      UiUtils.GetGlobalPosition(NavParent).X);

            var targetWidth = (int)_onboardingModels[_currentOnboardingIndex].Target.ActualWidth;

            Indicator.Margin = new Thickness(targetXPosition + targetWidth / 2, 0, 0, 0);
        }

        /// <summary>
        /// Shared click handler: sender is compared by reference with each nav item, and any other
        /// sender raises nothing.
        /// </summary>
        private void NavigationBarButton_Click(Object sender, RoutedEventArgs e)
        {
            if (sender == videoNavItem)
            {
                NavViewChanged?.Invoke(NavView.Home);
            }
            else if (sender == contactsNavItem)
            {
                NavViewChanged?.Invoke(NavView.Contacts);
            }
            else if (sender == connectionsNavItem)
            {
                NavViewChanged?.Invoke(NavView.Canvas);
            }
            else if (sender == userAccountNavItem)
            {
                NavViewChanged?.Invoke(NavView.Account);
            }
            else if (sender == helpNavItem)
            {
                NavViewChanged?.Invoke(NavView.Support);
            }
        }

        private void GoToNext_Click(object sender, RoutedEventArgs e)
        {
            GoToAnotherPage(true);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            OnboardingPopup.IsOpen = false;
        }

        private void GoToPrevious_Click(object sender, RoutedEventArgs e)
        {
            GoToAnotherPage(false);
        }

        public void OpenNavigationOnboarding()
        {
            // Each time it is opened, the tour restarts at the first page.
            _currentOnboardingIndex = 0;
            PreparePopup();
            OnboardingPopup.IsOpen = true;
        }

        /// <summary>
        /// Callers cannot await this method; the popup opens about three seconds after the call
        /// returns.
        /// </summary>
        public async void ShowOnboardingIfNeededAsync()
        {
            var user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
            if (user != null)
            {
                var onboardingVersionInfo = new FenraNorLib.Data.ServerInfoModel
                {
                    Version = user.OnboardingVersion
                };

                // An empty stored version counts as never onboarded. Otherwise the tour shows
                // unless IsGreaterVersion reports the stored version as greater than
                // ServerConfig.MinimumOnboardingVersion.
                if (onboardingVersionInfo.Version.Length == 0 ||
                    !onboardingVersionInfo.IsGreaterVersion(ServerConfig.MinimumOnboardingVersion))
                {
                    await System.Threading.Tasks.Task.Delay(3000);
                    MainWindow.Instance.TopAppNavigation.OpenNavigationOnboarding();
                    // Stores the current software version on the user and saves through a new
                    // ServerConfigLoader, so later calls compare against it.
                    user.OnboardingVersion = Utils.GetSoftwareVersionWithoutRevision();
                    var saver = new ServerConfigLoader();
                    saver.Save();
                }
            }
            else
            {
                Console.WriteLine("User not found in the list");
            }
        }
    }
}
