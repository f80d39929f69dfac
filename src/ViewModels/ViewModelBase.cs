/*
 * Gives view models a PropertyChanged event, raised by name through OnPropertyChanged, which
 * copies the handler first so that an unsubscribe on another thread cannot null it between the
 * check and the call.
 */
using System.ComponentModel;

namespace JaneStyleSync2ch.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
