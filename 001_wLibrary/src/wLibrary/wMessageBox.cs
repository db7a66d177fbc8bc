using System;
using System.Windows;

namespace wLibrary
{
	/// <summary>
	/// MessageBox.Show on the owner's dispatcher thread, so a box can be shown from any thread.
	/// Without an owner the box has no parent window.
	/// </summary>
	public static class wMessageBox
	{
		public static MessageBoxResult show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			if (owner == null)
				return MessageBox.Show(text, caption, button, icon);

			if (!owner.Dispatcher.CheckAccess())
				return owner.Dispatcher.Invoke(new Func<MessageBoxResult>(() => MessageBox.Show(owner, text, caption, button, icon)));

			return MessageBox.Show(owner, text, caption, button, icon);
		}
	}
}
