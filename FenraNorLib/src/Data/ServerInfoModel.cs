using System.Text.Json.Serialization;

namespace FenraNorLib.Data
{
    /// <summary>
    /// The server's "inf" reply; the version comes as "v".
    /// </summary>
    public class ServerInfoModel
    {
        [JsonPropertyName("v")]
        public string Version { get; set; } = "";

        /// <summary>
        /// True when Version is at least minimum, comparing the dot-separated parts as numbers
        /// from the left, so "1.0.54" passes "1.0.7" and an equal version passes. A missing or
        /// non-numeric part counts as 0.
        /// </summary>
        public bool IsGreaterVersion(string minimum)
        {
            string[] actual = (Version ?? "").Split('.');
            string[] required = (minimum ?? "").Split('.');
            int length = System.Math.Max(actual.Length, required.Length);

            for (int i = 0; i < length; i++)
            {
                int a = 0;
                int r = 0;
                if (i < actual.Length)
                    int.TryParse(actual[i], out a);
                if (i < required.Length)
                    int.TryParse(required[i], out r);

                if (a > r)
                    return true;
                if (a < r)
                    return false;
            }
            return true;
        }
    }
}
