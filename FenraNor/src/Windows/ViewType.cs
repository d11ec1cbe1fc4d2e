/*
 * Lists the three views a window can show: main, add and help.
 */
namespace FenraNor.Windows
{
    public enum ViewType
    {
        MAIN,
        ADD,
        HELP,
    }
}
