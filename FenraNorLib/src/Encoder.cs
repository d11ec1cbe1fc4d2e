/*
 * Keeps an encoder device's input lists in step with incoming status messages and user edits.
 * ParseCsv and SetValuesJson write Settings.Encode, set AllowedInput and then call
 * UpdateSelectedInput. UpdateSelectedInput names the selected inputs and rebuilds AvailableInput
 * from three sources: the selections, the default and hardware names, and the user-added URI
 * inputs. _previousInput remembers URI selections so that, once deselected, they move into
 * AddedUriInput and stay offered. RemoveInput and UpdateUriInput edit all three lists by address,
 * and UpdateUriInput also edits presets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Serialization;

namespace FenraNorLib;

public class Encoder : MidaBexDevice
{
    /// <summary>
    /// Prefixes that mark a selected name as hardware, so UpdateSelectedInput keeps it verbatim and
    /// never records it in _previousInput.
    /// </summary>
    [XmlIgnore] public static readonly string[] HardwareNames = ["HDMI", "SDI", "HDI", "USB", "COMP", "/dev/video", "WEBCAM"];
    
    /// <summary>
    /// Listed first among the hardware and default inputs, and never recorded as previous URI
    /// inputs.
    /// </summary>
    [XmlIgnore] public static readonly string[] DefaultInputNames = ["none", "testsource", "testpattern", "smpte"];

    /// <summary>
    /// Number of encode inputs in use. The per-input loops index Settings.Encode.Selected up to
    /// this bound.
    /// </summary>
    public int AllowedInput = 0;

    /// <summary>
    /// Rebuilt from scratch by every UpdateSelectedInput call, so it is left out of XML
    /// serialization.
    /// </summary>
    [XmlIgnore] public List<UriInput> AvailableInput = [];

    /// <summary>
    /// User-supplied URI inputs, kept in serialization. UpdateSelectedInput also appends deselected
    /// previous inputs here.
    /// </summary>
    public List<UriInput> AddedUriInput = [];
    [XmlIgnore] private readonly List<UriInput> _previousInput = [];

    public List<Preset> ListPresets = [];

    public string SelectedPreset = "";

    public Encoder()
    {
        HasAudioLink = false;
        HasVideoLink = true;
        Settings = new DeviceSettings
        {
            Mode = VideoMode.ENCODE
        };
        TypeID = 2;
    }

    private void Set_1_0_15(string[] values)
    {
        // Field 6 carries backtick-separated selected names and field 4 the input count. The count
        // is capped by the names present, so count "3" with "a`b" gives AllowedInput 2.
        string[] selected = values[6].Split('`');
        AllowedInput = Math.Min(ParseInt(values[4]), selected.Length);
        if (AllowedInput <= 0)
        {
            // With no inputs, Selected is cleared and Available is left as it was.
            Settings.Encode.Selected = null;
            return;
        }

        // Starts empty with only capacity reserved; UpdateSelectedInput adds the entries.
        Settings.Encode.Selected = new List<EncodeInput>(AllowedInput);
        Settings.Encode.Available = values[5].Split('`').ToList();
        // Walks backwards so that RemoveAt on a "none" entry does not skip the next one. "D_HW"
        // entries get the same "Hardware: " form that UpdateSelectedInput gives selections, so the
        // two can be matched by equality.
        for (int i = Settings.Encode.Available.Count - 1; i >= 0; i--)
        {
            if (Settings.Encode.Available[i] == "none")
            {
                Settings.Encode.Available.RemoveAt(i);
                continue;
            }

            if (Settings.Encode.Available[i].StartsWith("D_HW"))
            {
                string replace = Settings.Encode.Available[i].Replace("D_HW", "");
                Settings.Encode.Available[i] = "Hardware: " + replace;
            }
        }

        string[] selectedInput = new string[AllowedInput];
        for (int j = 0; j < AllowedInput; j++)
        {
            selectedInput[j] = selected[j];
        }

        // Available must be set first, because UpdateSelectedInput matches selections against it.
        UpdateSelectedInput(selectedInput);
    }

    private void Set_1_0_18(string[] values)
    {
        // Each input takes a pair of fields starting at 7, framerate then resolution. With
        // AllowedInput 2, input 0 reads fields 7 and 8 and input 1 reads 9 and 10. The loop stops
        // once a pair's resolution field is missing, and a field that fails to parse gives 0.
        for (int i = 0; i < AllowedInput && 8 + i * 2 < values.Length; i++)
        {
            int.TryParse(values[7 + i * 2], out var framerate);
            int.TryParse(values[8 + i * 2], out var resolution);
            Settings.Encode.Selected[i].Framerate = framerate;
            Settings.Encode.Selected[i].Resolution = ApplyResolution(resolution);
        }
    }

    protected override void SetValuesJson(string[] values, JsonObject json, out bool hasApplied)
    {
        // Only "SANJ" messages are applied. hasApplied turns true before deserialization, so it
        // stays true even if deserialization throws.
        if (values[0] != "SANJ")
        {
            hasApplied = false;
            return;
        }

        SetVersion(values[1]);
        hasApplied = true;
        try
        {
            var serializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            DeviceSettings settings = json.Deserialize<DeviceSettings>(serializerOptions);
            // Decode is dropped, so HasVideoLink below depends on Encode alone.
            if (settings.Decode != null)
            {
                settings.Decode = null;
            }

            // Called while Settings still holds the old object, so both old and new are available
            // before the swap.
            CopyOldBitrates(Settings, settings);
            Settings = settings;

            if (Settings.Encode?.Selected != null)
            {
                // AllowedInput follows the deserialized selection count, and the names go through
                // the same update path as CSV selections.
                AllowedInput = Settings.Encode.Selected.Count;
                string[] selectedNames = new string[AllowedInput];
                for (int i = 0; i < AllowedInput; i++)
                {
                    selectedNames[i] = Settings.Encode.Selected[i].Name;
                }

                UpdateSelectedInput(selectedNames);
            }
            else
            {
                AllowedInput = 0;
            }

            HasVideoLink = Settings.Decode != null || Settings.Encode != null;
            ConfigureInitialSettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    protected override void ParseCsv(string[] values, bool canUpdate)
    {
        if (values[0] != "SAN" && values[0] != "SANJ")
        {
            return;
        }

        // Encode must exist before the defaults are applied and before any field is written.
        Settings.Encode ??= new EncodeCapability();
        
        ConfigureInitialSettings();

        // Nothing past field 3 is read unless the version reaches major 2 or third part 14 and at
        // least four fields are present.
        if (values.Length < 4 || (VersionArray[0] < 2 && VersionArray[2] < 14))
        {
            return;
        }

        // Field 3 is a per-input aspect-ratio bitmask. If it fails to parse, nothing more is read,
        // bitrates included.
        if (int.TryParse(values[3], out int aspectRatios))
        {
            if (canUpdate)
            {
                if (VersionArray[0] >= 2 || VersionArray[2] >= 15)
                {
                    if (values.Length >= 7)
                    {
                        Set_1_0_15(values);
                    }
                }

                // Set_1_0_15 runs for every version this runs for, so Selected is filled before
                // frame rates are written into it.
                if (VersionArray[0] >= 2 || VersionArray[2] >= 18)
                {
                    if (values.Length >= 7)
                    {
                        Set_1_0_18(values);
                    }
                }

                if (VersionArray[0] >= 2)
                {
                    for (int j = 0; j < AllowedInput; j++)
                    {
                        // Bit j goes to input j: mask 5 (binary 101) gives inputs 0 and 2 ratio 1
                        // and input 1 ratio 0.
                        int ratio = (aspectRatios >> j) & 1;
                        Settings.Encode.Selected[j].AspectRatio = ratio;
                    }
                }
            }


            // From major version 4, field 16 holds "in out" bitrates, so "1200 800" sets in to
            // 1200 and out to 800. A single value is the out bitrate, with field 15 supplying the
            // in bitrate. Bitrates are read even when canUpdate is false.
            int bitrateField = 15;
            if (VersionArray[0] >= 4 && values.Length >= bitrateField + 2)
            {
                string[] bitrates = values[bitrateField + 1].Split(' ');
                if (bitrates.Length == 2)
                {
                    Settings.Encode.BitrateIn = ParseInt(bitrates[0]);
                    Settings.Encode.BitrateOut = ParseInt(bitrates[1]);
                }
                else if (bitrates.Length == 1)
                {
                    Settings.Encode.BitrateIn = ParseInt(values[bitrateField]);
                    Settings.Encode.BitrateOut = ParseInt(bitrates[0]);
                }

                if (canUpdate)
                {
                    // Optional trailing fields follow in order: pro mode at 17, OSD at 18, fixed
                    // bitrate at 19. Each is read only when present, and fixed bitrate only when
                    // the OSD field is.
                    int field = bitrateField + 2;
                    if (field < values.Length)
                    {
                        Settings.Encode.IsProModeOn = ParseInt(values[field++]) == 1;
                    }
                    if (field < values.Length)
                    {
                        Settings.Encode.IsOsdOn = ParseInt(values[field++]) == 1;
                        // For major version up to 4 with third part below 126, OSD state is stored
                        // as null instead of the parsed value.
                        if (VersionArray[0] <= 4 && VersionArray[2] < 126)
                        {
                            Settings.Encode.IsOsdOn = null;
                        }
                        if (field < values.Length)
                        {
                            Settings.Encode.FixedBitrate = ParseInt(values[field]);
                        }
                    }
                }
            }
        }
    }

    public bool RemoveInput(UriInput input)
    {
        // Uses + rather than || so all three lists are purged of the address; returns true if any
        // entry was removed.
        return AddedUriInput.RemoveAll((UriInput e) => e.Address == input.Address) + AvailableInput.RemoveAll((UriInput e) => e.Address == input.Address) + _previousInput.RemoveAll((UriInput e) => e.Address == input.Address) > 0;
    }

    public void UpdateSelectedInput(string[] selectedInput)
    {
        // Grows Selected to AllowedInput entries; entries beyond that count are kept untouched.
        for (var i = 0; i < AllowedInput; i++)
        {
            if (Settings.Encode.Selected.Count <= i)
            {
                Settings.Encode.Selected.Add(new EncodeInput());
            }

            // "D_HW" names become "Hardware: ...", names with a HardwareNames prefix stay
            // verbatim, and anything else is treated as a URI with ';' turned into ':'.
            if (selectedInput[i].StartsWith("D_HW"))
            {
                string replace = selectedInput[i].Replace("D_HW", "");
                Settings.Encode.Selected[i].Name = "Hardware: " + replace;
            }
            else if (HardwareNames.Any((string name) => selectedInput[i].StartsWith(name)))
            {
                Settings.Encode.Selected[i].Name = selectedInput[i];
            }
            else
            {
                selectedInput[i] = selectedInput[i].Replace(';', ':');
                Settings.Encode.Selected[i].Name = selectedInput[i].Replace(';', ':');
                // Records each URI address once, skipping default names, so it can be offered
                // again after being deselected.
                if (_previousInput.Find((UriInput e) => e.Address == Settings.Encode.Selected[i].Name) == null && !DefaultInputNames.Contains(Settings.Encode.Selected[i].Name))
                {
                    _previousInput.Add(new UriInput
                    {
                        Address = Settings.Encode.Selected[i].Name
                    });
                }
            }
        }

        // Rebuilt in order: selected inputs, then unselected hardware and default names, then
        // added URIs not already present.
        AvailableInput.Clear();
        int defaultCount = DefaultInputNames.Length;
        string[] hardwareAndDefaultInputs = GetHardwareAndDefaultInputs();
        bool[] isListed = new bool[defaultCount + Settings.Encode.Available.Count];
        for (int j = 0; j < isListed.Length; j++)
        {
            isListed[j] = false;
        }

        for (int k = 0; k < Settings.Encode.Selected.Count; k++)
        {
            // A selection counts as hardware when its name equals a default or Available entry, so
            // "testsource" is flagged as hardware too.
            AvailableInput.Add(new UriInput
            {
                Address = Settings.Encode.Selected[k].Name,
                IsHardware = hardwareAndDefaultInputs.Contains(Settings.Encode.Selected[k].Name)
            });
            for (int l = 0; l < hardwareAndDefaultInputs.Length; l++)
            {
                if (Settings.Encode.Selected[k].Name == hardwareAndDefaultInputs[l])
                {
                    isListed[l] = true;
                }
            }
        }

        for (int m = 0; m < hardwareAndDefaultInputs.Length; m++)
        {
            if (!isListed[m])
            {
                AvailableInput.Add(new UriInput
                {
                    Address = hardwareAndDefaultInputs[m],
                    IsHardware = true
                });
            }
        }

        for (int n = 0; n < AddedUriInput.Count; n++)
        {
            // An added URI that is already present as a selection keeps its place and only takes
            // the added entry's Name.
            UriInput uriInput = AvailableInput.Find((UriInput e) => e.Address == AddedUriInput[n].Address);
            if (uriInput == null)
            {
                AvailableInput.Add(AddedUriInput[n]);
            }
            else
            {
                uriInput.Name = AddedUriInput[n].Name;
            }
        }

        // Previous URI inputs in neither list (no longer selected and not yet added) move into
        // AddedUriInput. They appear in AvailableInput on the next call.
        for (int p = _previousInput.Count - 1; p >= 0; p--)
        {
            if (AvailableInput.Find((UriInput e) => e.Address == _previousInput[p].Address) == null && AddedUriInput.Find((UriInput e) => e.Address == _previousInput[p].Address) == null)
            {
                AddedUriInput.Add(_previousInput[p]);
            }
        }
    }

    /// <summary>
    /// Renames in place the first entry matching oldAddress in each of the three lists. In presets,
    /// only the first preset holding it is changed, since the loop breaks there.
    /// </summary>
    public void UpdateUriInput(string oldAddress, string address, string name)
    {
        UriInput previousInput = _previousInput.Find((UriInput e) => e.Address == oldAddress);
        UriInput addedInput = AddedUriInput.Find((UriInput e) => e.Address == oldAddress);
        UriInput availableInput = AvailableInput.Find((UriInput e) => e.Address == oldAddress);
        if (previousInput != null)
        {
            previousInput.Address = address;
            previousInput.Name = name;
        }

        if (addedInput != null)
        {
            addedInput.Address = address;
            addedInput.Name = name;
        }

        if (availableInput != null)
        {
            availableInput.Address = address;
            availableInput.Name = name;
        }

        for (int i = 0; i < ListPresets.Count; i++)
        {
            UriInput presetInput = ListPresets[i].ListInputs.Find((UriInput e) => e.Address == oldAddress);
            if (presetInput != null)
            {
                presetInput.Address = address;
                presetInput.Name = name;
                break;
            }
        }
    }

    /// <summary>
    /// Defaults come first, then Available. Four defaults and one Available entry give five names,
    /// with that entry at index 4.
    /// </summary>
    private string[] GetHardwareAndDefaultInputs()
    {
        int defaultCount = DefaultInputNames.Length;
        string[] inputs = new string[defaultCount + Settings.Encode.Available.Count];
        for (var i = 0; i < defaultCount; i++)
        {
            inputs[i] = DefaultInputNames[i];
        }

        for (int j = 0; j < Settings.Encode.Available.Count; j++)
        {
            inputs[defaultCount + j] = Settings.Encode.Available[j];
        }

        return inputs;
    }

    /// <summary>
    /// Named group of inputs whose entries UpdateUriInput renames along with the device lists.
    /// </summary>
    public class Preset
    {
        public string Name = "Default";

        public List<UriInput> ListInputs = [];
    }
}
