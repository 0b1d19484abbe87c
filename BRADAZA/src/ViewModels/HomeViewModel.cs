/*
 * View model for the home page, identified by the id "home".
 */
using BRADAZA.EventHandling;
using BRADAZA.ViewModels;
namespace BRADAZA.ViewModels
{
    public class HomeViewModel : BaseViewModel, IPageViewModel
    {
        public override string PageId => "home";
    }
}
