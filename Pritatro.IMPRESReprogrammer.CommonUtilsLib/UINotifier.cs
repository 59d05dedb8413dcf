/*
 * Derived classes call OnPropertyChanged with a property name to raise PropertyChanged for
 * listeners such as data bindings.
 */
using System.ComponentModel;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public class UINotifier : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged(string propertyName)
        {
            // When no handler is subscribed the event is null, so nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
