/*
 * Plain pair of a module identifier and its version string.
 */
namespace FenraNorLib
{
    public class Module
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
    }
}
