/*
 * View model for the page shown while login is in progress, with the id "login_process".
 */
using BRADAZA.EventHandling;
using BRADAZA.ViewModels;

namespace BRADAZA.ViewModels
{
    public class LoginProcessViewModel : BaseViewModel, IPageViewModel
    {
        public override string PageId => "login_process";
    }
}
