/*
 * Climbs the WPF visual tree from the child's parent to the nearest ancestor of type T. The child
 * itself is never tested, and the result is null for a null child or when no such ancestor exists.
 */
using System.Windows;
using System.Windows.Media;

namespace TalreVan.TortaZa {
	public partial class ApplicationItemViewBehavior {
		private static T FindParentUIElement<T>(DependencyObject child) where T : DependencyObject {
			DependencyObject parent = child == null ? null : VisualTreeHelper.GetParent(child);

			while (parent != null && parent is not T) {
				parent = VisualTreeHelper.GetParent(parent);
			}

			return parent as T;
		}
	}
}
