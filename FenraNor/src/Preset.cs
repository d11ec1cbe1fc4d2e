/*
 * Holds preset layout data: a named preset owns groups, each with an X/Y position and a list of
 * device strings.
 */
using System.Collections.Generic;
using System.Windows;

namespace FenraNor
{
    public class PresetXmlElement
    {
        /// <summary>
        /// Static, so shared across all presets rather than held per instance.
        /// </summary>
        public static PresetXmlElement SelectedPreset = null;

        public static Point ViewLocation;
        public static float Scale = 1.0f;

        public string Name = "";
        public List<GroupXmlElement> ListGroups = new List<GroupXmlElement>();
    }

    public class GroupXmlElement
    {
        public double X;
        public double Y;

        public string Name = "";
        public List<string> ListDevices = new List<string>();
    }
}
