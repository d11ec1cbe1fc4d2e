/*
 * Keys a device list can be sorted by. The selectable sorter uses the serial for ID.
 */
namespace FenraNor.Pages
{
    public enum SortType
    {
        NAME,
        ID,
        TYPE,
    }
}
