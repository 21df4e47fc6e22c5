/*
 * Holds the parsed parts of a name: five strings that start empty and a flag that starts false.
 * The properties read and write their fields with no checks, so whoever parses the name fills them
 * in.
 */
namespace SOLNOTEC.License
{
    /// <summary>
    /// The parts of a found-key entry's name.
    /// </summary>
    public class SkuKey
    {
        private string		_sku = string.Empty;
        private string		_key = string.Empty;
        private string		_id = string.Empty;
        private string		_version = string.Empty;
        private string		_bundle = string.Empty;
        /// <summary>
        /// Stays false until it is set, so a new SkuKey is never an entry.
        /// </summary>
        private bool		_isEntry;

        public string sku
        {
            get { return _sku; }
            set { _sku = value; }
        }

        public string key
        {
            get { return _key; }
            set { _key = value; }
        }

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string version
        {
            get { return _version; }
            set { _version = value; }
        }

        public string bundle
        {
            get { return _bundle; }
            set { _bundle = value; }
        }

        public bool isEntry
        {
            get { return _isEntry; }
            set { _isEntry = value; }
        }
    }
}
