using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device shown as a list of buttons. The list is built by newList, which a subclass may
    /// override; owner and device are set before it runs.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        private string _name = string.Empty;

        public string Name
        {
            get { return _name; }
        }

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            _name = item;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{this.Name} newList({item},{number})");
            return new CPLLCSDKExtensionUIButtonList(owner, this.device.coverType, 100, item, number);
        }
    }
}
