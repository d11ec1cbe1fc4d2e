namespace FenraNorLib
{
    /// <summary>
    /// Named by the program's alias "using MessageBox = FenraNorLib.MessageBox;"; nothing calls it.
    /// </summary>
    public static class MessageBox
    {
    }
}
