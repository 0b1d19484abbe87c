/*
 * What a page change carries: the id of the page to show and the data to hand to it.
 */
namespace BRADAZA.EventHandling
{
    public class PageEventArgsData
    {
        public string PageId { get; set; }
        public object Data { get; set; }
    }
}
