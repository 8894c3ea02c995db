/*
 * Code-behind for a resource dictionary; its handler lets a title-bar press drag the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace Theme_Library
{
	partial class DefaultTheme : ResourceDictionary
	{
		public DefaultTheme() { }

		void titleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The cast expects the sender's templated parent to be a Window, which is what
			// DragMove moves.
			Window win = (Window)((FrameworkElement)sender).TemplatedParent;
			win.DragMove();
		}
	}
}
