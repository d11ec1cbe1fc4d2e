/*
 * NONE is zero, so an unset VideoMode value reads as NONE.
 */
namespace FenraNorLib
{
    public enum VideoMode
    {
        NONE,
        ENCODE
    }
}
