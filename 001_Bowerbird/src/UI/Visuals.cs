/*
 * Finds the nearest ScrollViewer inside a control's visual tree, so StripWindow can scroll its
 * card list directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bowerbird.UI;

internal static class Visuals
{
    /// <summary>Breadth-first search for the first ScrollViewer under <paramref name="root"/>.</summary>
    public static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            // The shallowest match wins, so viewers nested inside items are not reached first.
            if (node is ScrollViewer sv) return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
        return null;
    }
}
