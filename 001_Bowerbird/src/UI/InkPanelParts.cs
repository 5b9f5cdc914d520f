using System.Windows;
using System.Windows.Controls;

namespace Bowerbird.UI;

/// <summary>The elements the panel's XAML declares: the named objects the behavior works on,
/// handed over once rather than looked up piecemeal.</summary>
internal sealed record InkPanelParts(
    ListBox Rows, TextBox Search,
    RadioButton TabAll, RadioButton TabPinned, RadioButton TabImages, RadioButton TabFiles,
    FrameworkElement Empty, TextBlock EmptyGlyph, TextBlock EmptyTitle, TextBlock EmptySubtitle,
    FrameworkElement DropHint, TextBlock DropHintCaption);
