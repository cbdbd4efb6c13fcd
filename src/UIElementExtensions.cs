using System.Linq; //Needed for First
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RemoteSysManager
{
    public static class UIElementExtensions
    {
        /// <summary>
        /// Walks up to the nearest TabControl only. A "Quick Access" tab in an outer TabControl is
        /// never checked.
        /// </summary>
        public static bool IsInQuickAccessTab(this DependencyObject element)
        {
            // Trova il parent Tab
            DependencyObject parent = element;
            while (parent != null && !(parent is TabControl))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent is TabControl tabControl)
            {
                // Controlla se il parent appartiene alla "Quick Access" Tab
                var quickAccessTab = tabControl.Items.OfType<TabItem>().FirstOrDefault(ti => ti.Header?.ToString() == "Quick Access");
                if (quickAccessTab != null)
                {
                    // Verifica che l'elemento originale sia contenuto nella Quick Access Tab
                    return IsElementInTabItemContent(element, quickAccessTab);
                }
            }

            return false;
        }

        private static bool IsElementInTabItemContent(DependencyObject element, TabItem tabItem)
        {
            // Verifica che l'elemento sia all'interno del contenuto della TabItem
            DependencyObject parent = element;
            while (parent != null)
            {
                // This compares references, so it is true only when tabItem.Content is itself an
                // ancestor in the visual tree. Content held as a plain string never matches.
                if (parent == tabItem.Content)
                {
                    return true;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return false;
        }
    }
}
