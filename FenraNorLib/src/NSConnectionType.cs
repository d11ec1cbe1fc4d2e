namespace FenraNorLib
{
    /// <summary>
    /// Kinds of link between two devices. Audio, Video and Data keep the values 1, 2 and 3, which
    /// the canvas uses to pick a link's brush. The names of the engine (CONT_*), of the old status
    /// lists (VIDEO, NS_TYPE_USB) and of the HID link are the same numbers, so a removal asked for
    /// under any of them reaches the engine. SOUND, MIC and SRC2 are the audio channels of the old
    /// connection lists, AllTypes a link that carries every type, and Basic and Drag are what a
    /// press on a device on the canvas hits.
    /// </summary>
    public enum NSConnectionType
    {
        NONE = 0,
        Audio = 1,
        Video = 2,
        Data = 3,
        AllTypes = 4,
        SOUND = 5,
        MIC = 6,
        SRC2 = 7,
        Basic = 8,
        Drag = 9,

        VIDEO = Video,
        CONT_AUDIO = Audio,
        CONT_VIDEO = Video,
        CONT_HID_DATA = Data,
        NS_TYPE_USB = Data
    }
}
