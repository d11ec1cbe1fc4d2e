/*
 * Holds the text and the previous/next flags for one onboarding step, with a ToggleButton stored
 * as its target.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace FenraNor.CustomControls.Navigation
{
    class OnboardingModel
    {
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Empty by default rather than null.
        /// </summary>
        public string PreviousText { get; set; } = "";
        public string NextText { get; set; } = "";
        public bool HasPrevious { get; set; }
        public bool HasNext { get; set; }
        public ToggleButton Target { get; set; }
    }
}
