/*
 * Attached to an application item inside a ListBox, it selects the item when the pointer rests on
 * it for Delay milliseconds and runs the item's AsyncRunCommand on a click or on Enter. Whether a
 * run needs a single or a double click comes from the user's Explorer ShellState value, read once
 * and kept in a static field for the process. In double-click mode hovering never selects. Runs
 * are skipped while RdsInstallationAwareCommand reports an installation in progress. OnDetaching
 * removes the handlers OnAttached adds, finding the ListBoxItem again the same way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Xaml.Behaviors;

namespace TalreVan.TortaZa {
	public partial class ApplicationItemViewBehavior : Microsoft.Xaml.Behaviors.Behavior<FrameworkElement> {
		private ListBox parentListBox;
		private DispatcherTimer timer;

		/// <summary>
		/// Null until first read by UseDblClkToRunApplication; being internal, it can be set
		/// beforehand so the registry is not read.
		/// </summary>
		internal static bool? UseDblClkToRun;

		protected override void OnAttached() {
			timer = new DispatcherTimer();
			// One-shot: the timer stops on its first tick, so a long hover selects only once.
			timer.Tick += (sender, args) => {
				timer.Stop();
				SelectElement();
			};

			AssociatedObject.MouseEnter += AssociatedObject_MouseEnter;
			AssociatedObject.MouseLeave += AssociatedObject_MouseLeave;
			AssociatedObject.GotKeyboardFocus += AssociatedObject_GotKeyboardFocus;

			// Enter is handled on the enclosing ListBoxItem; if the element is not inside one, no
			// key handler is added.
			ListBoxItem listBoxItem = FindParentUIElement<ListBoxItem>(AssociatedObject);

			if (listBoxItem != null) {
				listBoxItem.KeyDown += AssociatedObject_KeyDown;
			}

			AssociatedObject.MouseLeftButtonDown += AssociatedObject_MouseLeftButtonDown;

			base.OnAttached();
		}

		private void AssociatedObject_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
		}

		protected override void OnDetaching() {
			timer.Stop();
			AssociatedObject.MouseEnter -= AssociatedObject_MouseEnter;
			AssociatedObject.MouseLeave -= AssociatedObject_MouseLeave;
			AssociatedObject.GotKeyboardFocus -= AssociatedObject_GotKeyboardFocus;

			ListBoxItem listBoxItem = FindParentUIElement<ListBoxItem>(AssociatedObject);

			if (listBoxItem != null) {
				listBoxItem.KeyDown -= AssociatedObject_KeyDown;
			}

			AssociatedObject.MouseLeftButtonDown -= AssociatedObject_MouseLeftButtonDown;

			base.OnDetaching();
		}

		private void AssociatedObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// In double-click mode the first click of a pair (ClickCount 1) does nothing and the
			// second runs; in single-click mode only ClickCount 1 runs.
			RunSelectedApplication(
				aivm => aivm != null
					&& ((UseDblClkToRunApplication && e.ClickCount == 2)
						|| (!UseDblClkToRunApplication && e.ClickCount == 1)));
		}

		private void AssociatedObject_KeyDown(object sender, KeyEventArgs e) {
			RunSelectedApplication(aivm => aivm != null && e.Key == Key.Enter);
		}

		private void RunSelectedApplication(Func<ApplicationItemBaseViewModel, bool> runPrecondition) {
			if (RdsInstallationAwareCommand.IsInstalling) {
				return;
			}

			// A DataContext of any other type gives null, which every precondition passed here
			// rejects.
			ApplicationItemBaseViewModel aivm = AssociatedObject.DataContext as ApplicationItemBaseViewModel;

			if (runPrecondition(aivm)) {
				aivm.AsyncRunCommand.Execute(null);
			}
		}

		private void AssociatedObject_MouseLeave(object sender, MouseEventArgs e) {
			timer.Stop();
		}

		private void AssociatedObject_MouseEnter(object sender, MouseEventArgs e) {
			if (Delay == 0) {
				SelectElement();
			} else {
				// Delay is in milliseconds, e.g. 500 gives a half-second hover before selection;
				// leaving the item stops the timer first.
				timer.Interval = new TimeSpan(0, 0, 0, 0, Delay);
				timer.Start();
			}
		}

		private void SelectElement() {
			FrameworkElement feOwner = AssociatedObject;

			if (feOwner != null
				&& ParentListBox != null
				&& !UseDblClkToRunApplication) {
				ParentListBox.SelectedItem = feOwner.DataContext;
			}
		}

		private ListBox ParentListBox {
			get {
				if (parentListBox == null) {
					parentListBox = FindParentUIElement<ListBox>(AssociatedObject);
				}

				return parentListBox;
			}
		}

		public static bool UseDblClkToRunApplication {
			get {
				if (!UseDblClkToRun.HasValue) {
					using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer")) {
						if (key != null) {
							var shellstate = key.GetValue("ShellState") as byte[];

							// A missing ShellState value counts as double-click mode, as does a
							// missing Explorer key below.
							UseDblClkToRun = (shellstate == null || (shellstate.Length > 4 && (shellstate[4] & 0x20) == 0x20));
						} else {
							UseDblClkToRun = true;
						}
					}
				}

				return UseDblClkToRun.Value;
			}
		}

		public int Delay { get; set; }
	}
}
