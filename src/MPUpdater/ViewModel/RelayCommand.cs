/*
 * Wraps a delegate as an ICommand whose enabled state is a stored flag, not a predicate. Instances
 * come from the Create factories and start enabled. SetCanExecute or the CanExecute property
 * changes the flag and notifies listeners.
 */
using System;
using System.Windows.Input;

namespace MPUpdater.ViewModel {
    public class RelayCommand : ICommand {
        #region Fields
        readonly Action<object> action;
        bool canExecute;
        #endregion

        #region Constructors
        RelayCommand (Action<object> action) {
            this.action = action;
            canExecute = true;
        }
        #endregion

        #region Factories
        public static RelayCommand Create (Action<object> action) {
            return new RelayCommand (action);
        }
        public static RelayCommand Create (Action action) {
            // Wraps the parameterless action in a lambda that discards the command parameter.
            return Create (a => action ());
        }
        #endregion

        #region Fluent interface
        public RelayCommand SetCanExecute (bool value) {
            // Notifies only on an actual change, so setting true twice in a row fires no event.
            if (canExecute != value) {
                canExecute = value;
                OnCanExecuteChanged ();
            }
            return this;
        }
        #endregion

        #region Properties
        public bool CanExecute {
            get {
                return canExecute;
            }
            set {
                SetCanExecute (value);
            }
        }
        #endregion

        #region Methods
        protected virtual void OnCanExecuteChanged () {
            if (CanExecuteChanged != null)
                CanExecuteChanged (this, EventArgs.Empty);
        }
        #endregion

        #region ICommand Members
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Ignores the parameter and reports the stored flag.
        /// </summary>
        bool ICommand.CanExecute (object parameter) {
            return canExecute;
        }

        void ICommand.Execute (object parameter) {
            // Does not check the flag, so a direct call runs the action even while disabled.
            action (parameter);
        }
        #endregion

    }
}
