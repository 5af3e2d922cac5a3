/*
 * A base class for view models that raises PropertyChanging before and PropertyChanged after a
 * backing field is replaced. SetValue reads the property name from a lambda and fires both events,
 * in that order, around the field assignment. CreateCommand wraps actions in RelayCommand
 * instances.
 */
using System.ComponentModel;
using System;
using System.Linq.Expressions;

namespace MPUpdater.ViewModel
{
	public class ViewModelBase : INotifyPropertyChanging, INotifyPropertyChanged
	{
		#region Implementation of INotifyPropertyChanging

		public event PropertyChangedEventHandler PropertyChanged;
		public event PropertyChangingEventHandler PropertyChanging;

		protected virtual bool SetValue<T>(T newValue, ref T field, Expression<Func<T>> prop)
		{
			// Unchanged values return false and raise neither event; the static Equals also
			// handles a null field or value.
			if (!Equals(field, newValue))
			{
				var strPropertyName = GetNameFromExpression(prop);
				OnPropertyChanging(strPropertyName);
				field = newValue;
				OnPropertyChanged(strPropertyName);
				return true;
			}
			return false;
		}


		protected virtual void OnPropertyChanging(string strPropName)
		{
			if (PropertyChanging != null)
				PropertyChanging(this, new PropertyChangingEventArgs(strPropName));
		}

		protected virtual void OnPropertyChanged(string strPropName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(strPropName));
		}

		/// <summary>
		/// Only a member-access body such as () =&gt; Name yields a name, here "Name"; any other
		/// body, or a null expression, throws ArgumentException.
		/// </summary>
		string GetNameFromExpression<T>(Expression<Func<T>> prop)
		{
			LambdaExpression lambda = prop;
			if (lambda == null)
				throw new ArgumentException();

			if (lambda.Body.NodeType != ExpressionType.MemberAccess)
			{
				throw new ArgumentException();
			}

			return ((MemberExpression)lambda.Body).Member.Name;
		}

		protected RelayCommand CreateCommand(Action action)
		{
			return RelayCommand.Create(action);
		}
		
		protected RelayCommand CreateCommand(Action<object> action)
		{
			return RelayCommand.Create(action);
		}

		#endregion
	}
}
