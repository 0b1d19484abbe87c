/*
 * View model for the device-limit page; closing it asks the host to navigate to the "login" page.
 */
using BRADAZA.EventHandling;

namespace BRADAZA.ViewModels
{
    public class LimitDevicesViewModel : BaseViewModel, IPageViewModel
    {
        public override string PageId => "limit_device";

        public void OnCloseClick()
        {
            this.EmitViewChange(new PageEventArgsData() { PageId = "login", });
        }
    }
}
