/*
 * Declares signatures for custom control notifications: combobox selection changes, input mode
 * switches, torch on/off and zoom level.
 */
namespace FenraNor.CustomControls
{
    public delegate void CustomComboboxSelectionChangedEventHandler(object sender, CustomComboboxSelectionChangedEventArgs e);

    public delegate void InputModeChangedCallback();

    public delegate void TorchChangedCallback(bool bTorch);

    public delegate void ZoomChangedCallback(float fZoom);
}
