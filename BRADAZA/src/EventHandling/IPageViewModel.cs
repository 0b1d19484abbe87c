/*
 * A page shown by the main window: its id, the data handed to it on navigation, and the event it
 * raises to ask the host for another page.
 */
using System;

namespace BRADAZA.EventHandling
{
    public interface IPageViewModel
    {
        string PageId { get; }
        object NavigateData { get; set; }
        event EventHandler<EventArgs<PageEventArgsData>> ViewChanged;
    }
}
