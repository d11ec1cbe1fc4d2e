namespace FenraNor
{
    /// <summary>
    /// One entry of the "keys" list in the acc/qry_keys reply, read case-insensitively. State 1
    /// marks a key that cannot be selected.
    /// </summary>
    public class SoftwareKeyModel
    {
        public string Name { get; set; }
        public string SoftwareKey { get; set; }
        public int State { get; set; }
        public string Group { get; set; }
    }
}
