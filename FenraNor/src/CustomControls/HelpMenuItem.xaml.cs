/*
 * Builds a help menu whose FAQ tabs are filled from an RTF manual. The constructor starts an async
 * load that parses the document into FAQ models on a pool thread. Back on the UI thread, each
 * model is wrapped in a FaqControl, filed into one of four category panels, and the ends of each
 * panel's list are rounded. A search box filters those same panels by title, and button handlers
 * open links, a mail agent, a PDF or the onboarding flow.
 */
using FenraNor.CustomControls.Help;
using FenraNor.Utilities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for HelpMenuItem.xaml
	/// </summary>
	public partial class HelpMenuItem : MainMenuItem
	{
		private bool _isDestroyed;

		public HelpMenuItem()
		{
			InitializeComponent();
			LoadFaqRtf();
		}

		private async void LoadFaqRtf()
		{
			List<FaqItemModel> items = null;
			await Task.Run(async() =>
			{
				// Waits five seconds on a pool thread before reading the file, so the FAQ panels
				// fill in only after that delay.
				await Task.Delay(5000);
				FlowDocument doc = FileUtils.GetRtfFile("Manuals/End_User_FAQ.rtf");
				items = FaqItemModel.ExtractModelsFromFlowDocument(doc);
				return;
			});
			// This is a lifted comparison, so a null list gives false and nothing is added; the
			// corner pass below then returns early on each empty panel.
			if (items?.Count > 0)
			{
				for (int i = 1; i < items.Count; i++)
				{
					FaqItemModel item = items[i];
					FaqControl faq = new FaqControl(item);
					// Categories are matched after trimming and are case-sensitive. A model with
					// any other category gets a control that is never added to a panel.
					switch(item.Category.Trim())
                    {
						case "General":
							GeneralStackPanel.Children.Add(faq);
							break;
						case "Login":
							LoginStackPanel.Children.Add(faq);
							break;
						case "Connections":
							ConnectionStackPanel.Children.Add(faq);
							break;
						case "Streaming":
							StreamingStackPanel.Children.Add(faq);
							break;
					}
				}
			}
			SetCornerRadiusOnStackPanelChildren(GeneralStackPanel);
			SetCornerRadiusOnStackPanelChildren(LoginStackPanel);
			SetCornerRadiusOnStackPanelChildren(ConnectionStackPanel);
			SetCornerRadiusOnStackPanelChildren(StreamingStackPanel);
		}

		/// <summary>
		/// Rounds the outer corners of a panel's stacked FAQ controls so the list reads as one
		/// card. A single child gets all four corners at radius 10. Otherwise the first child gets
		/// only its top corners and the last only its bottom ones, so with three children the
		/// middle one is left untouched. Every child is cast to FaqControl.
		/// </summary>
		private void SetCornerRadiusOnStackPanelChildren(StackPanel panel)
		{
			int childrenLength = panel.Children.Count;
			if (childrenLength == 0)
			{
				return;
			}

			if (childrenLength == 1)
			{
				(panel.Children[0] as FaqControl).CornerRadius = new CornerRadius(10);
			}
			else
			{
				(panel.Children[0] as FaqControl).CornerRadius = new CornerRadius(10,10,0,0);
				(panel.Children[childrenLength - 1] as FaqControl).CornerRadius = new CornerRadius(0, 0, 10, 10);
			}
		}

		/// <summary>
		/// Marks the item as destroyed.
		/// </summary>
		public void Destroy()
		{
			if (!_isDestroyed)
			{
				_isDestroyed = true;
			}
		}

		~HelpMenuItem()
		{
			Destroy();
		}

		#region Functions
        /// <summary>
        /// Activates the menu item.
        /// </summary>
        public override void EnableMenuItem()
		{
			// Each time the item is enabled, the FAQ starts again on its first tab.
			FaqTabControl.SelectedIndex = 0;
		}
		/// <summary>
		/// disables the menu item.
		/// </summary>
		public override void DisableMenuItem()
		{
			base.DisableMenuItem();
			FaqTabControl.SelectedIndex = 0;
		}
		#endregion
		#region Event Handlers

		private void WebsiteButton_Click(object sender, RoutedEventArgs e)
		{
			Utils.NavigateToLink("https://www.vendor.example/contact-2");
		}

		/// <summary>
		/// Shows only the questions that hold the searched text, in any case.
		/// </summary>
		private void FaqSearchBar_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Filtering is by title only. An empty or all-space search matches every title, so
			// clearing the box shows all questions again.
			string text = FaqSearchBar.Text.Trim();
			foreach (StackPanel panel in new[] { GeneralStackPanel, LoginStackPanel, ConnectionStackPanel, StreamingStackPanel })
			{
				foreach (FaqControl faq in panel.Children)
				{
					faq.Visibility = (faq.Title ?? "").Contains(text, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// Opens the Connections tab widin the Frequently asked Questions section
		/// </summary>
		public void OpenConnectionsFaqs()
		{
			// Selects the first tab whose header text equals "Connection" exactly. If no tab
			// matches, the selection is left as it was.
			foreach (TabItem tab in FaqTabControl.Items)
			{
				if (tab.Header.ToString() == "Connection")
				{
					FaqTabControl.SelectedItem = tab;
					return;
				}
			}
		}

		/// <summary>
		/// Opens the help resource that belongs to the clicked button.
		/// </summary>
		private void Button_Click(object button, RoutedEventArgs e)
		{
			// One handler serves several buttons and tells them apart by reference. A sender that
			// matches none of them does nothing.
			if (button == ViewManualsButton)
			{
				Utils.NavigateToLink("https://vendor.example/product-manuals/");
			}
			else if (button == SupportPortalButton)
			{
				Utils.NavigateToLink("https://support.vendor.example/support/login");
			}
			else if (button == EmailButton)
			{
				Utils.OpenMailAgentWithSupportInfo();
			}
			else if (button == QuickstartButton)
			{
				FileUtils.OpenPDF("Manuals/downloadable_quick_start.pdf");
			}
			else if (button == OnboardingButton)
			{
				MainWindow.Instance.TopAppNavigation.OpenNavigationOnboarding();
			}
		}	
		#endregion
	}
}
