// A plain stand-in for the native CLIInfinity engine and the server behind it, which can't be
// had. It never opens a socket and does no video.

namespace CLIInfinity
{
    /// <summary>
    /// A message the engine hands to the program: a server message or an engine state.
    /// </summary>
    public delegate void CLIOnStringDelegate(string msg);

    /// <summary>
    /// A question the engine asks the program; the answer goes back to the engine.
    /// </summary>
    public delegate string CLIOnReturnStringWithStringDelegate(string msg);
}
