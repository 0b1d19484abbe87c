/*
 * Base for page view models: raises property change notices and carries a ViewChanged event that
 * pages raise through EmitViewChange to ask the host to switch to another page, with an optional
 * NavigateData object. Subclasses override PageId to name their page.
 */
using BRADAZA.EventHandling;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace BRADAZA.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged, IPageViewModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Conditional on DEBUG, so calls to this method are removed from release builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void VerifyPropertyName(string propertyName)
        {
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                throw new ArgumentNullException(GetType().Name + " does not contain property: " + propertyName);
            }
        }
        public event EventHandler<EventArgs<PageEventArgsData>> ViewChanged;

        public object NavigateData
        {
            get; set;
        }


        /// <summary>
        /// Null unless a subclass overrides it.
        /// </summary>
        public virtual string PageId { get; }


        public void EmitViewChange(PageEventArgsData input)
        {
            // Copying the delegate to a local means a handler removed on another thread after the
            // null check cannot cause a null call.
            var ev = ViewChanged;
            if (ev == null) { return; }
            ev.Raise(this, input);
        }
    }

}
