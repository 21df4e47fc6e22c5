namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list in which one mode at most is selected.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private string _current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
            : base(owner, coverType, size, item, number)
        {
        }

        /// <summary>
        /// The selected mode, empty when none is.
        /// </summary>
        public string Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Selects mode; every other mode is deselected.
        /// </summary>
        public void setMode(string mode)
        {
            _current = mode ?? string.Empty;
        }
    }
}
