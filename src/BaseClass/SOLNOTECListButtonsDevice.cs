namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device shown as a list of buttons.
    /// </summary>
    public class SOLNOTECListButtonsDevice
    {
        private string _coverType = string.Empty;

        public string coverType
        {
            get { return _coverType; }
            set { _coverType = value; }
        }
    }
}
