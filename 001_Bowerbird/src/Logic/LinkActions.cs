/*
 * What the item and file verbs of a bowerbird:// link ask the app to do with the item they name.
 */
namespace Bowerbird.Logic;

/// <summary>An item verb: paste, copy, pin (toggles) or delete the numbered row.</summary>
public enum ItemAction { Paste, Copy, Pin, Delete }

/// <summary>A file verb: open it, download it, show it in File Explorer, save it to Downloads, or
/// put it on the clipboard.</summary>
public enum FileAction { Open, Download, Reveal, Save, Copy }
