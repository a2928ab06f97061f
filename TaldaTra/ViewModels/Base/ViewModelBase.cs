using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;

namespace TaldaTra.ViewModels.Base
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected ViewModelBase(ILogger logger, string viewName)
        {
            Logger = logger;
            ViewName = viewName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected ILogger Logger { get; }

        public string ViewName { get; }

        /// <summary>
        /// Stores the value; true when it changed. Callers announce the change with UpdateProperty.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            return true;
        }

        protected void UpdateProperty(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
