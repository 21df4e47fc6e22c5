/*
 * Makes a button-list device build an interlock list and pass through that list's current value
 * and mode. Both members cast the list, so they do nothing when it is not an interlock list.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {

        }

        override protected CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{this.Name} newList({item},{number})");
            // Passes the device's cover type along with the item and count.
            return new CPLLCSDKExtensionUIListInterlock(owner, this.device.coverType, 100, item, number);
        }
        /// <summary>
        /// Gives an empty string, never null, when there is no interlock list.
        /// </summary>
        public string Current { get => ((_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty); }
        public void setMode(string mode)
        {
            onConsole?.Invoke($"{this.Name} setMode{mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }

    }
}
