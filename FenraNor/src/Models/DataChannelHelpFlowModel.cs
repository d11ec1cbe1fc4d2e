/*
 * Plain settable container pairing title, protocol and description text with a WPF Brush held as
 * its color.
 */
using System.Windows.Media;

namespace FenraNor.Models
{
    public class DataChannelHelpFlowModel
    {
        public string Title { get; set; }
        
        public string Protocol { get; set; }
        public string Description { get; set; }

        public Brush Color { get; set; }
    }
}
