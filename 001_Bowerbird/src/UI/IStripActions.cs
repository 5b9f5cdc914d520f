/*
 * What a history panel asks its host to do with an item: the callbacks from cards, menus, keys,
 * drags and drops into AppController, which implements them.
 */
using Bowerbird.Core;

namespace Bowerbird.UI;

/// <summary>Panel → host callbacks. Every action but <see cref="UndoDelete"/> and
/// <see cref="FileForDrag"/> is fire-and-forget and reports its own failures.</summary>
internal interface IStripActions
{
    /// <summary>Writes the item to the clipboard and pastes it into the app in front; a file item opens instead.</summary>
    void Paste(ClipItem item);

    /// <summary>Writes the item to the clipboard without pasting.</summary>
    void Copy(ClipItem item);

    /// <summary>Removes the item, with an undo window while a panel is shown.</summary>
    void Delete(ClipItem item);

    /// <summary>Reverses the latest pending deletion; false when none is pending.</summary>
    bool UndoDelete();

    void TogglePin(ClipItem item);

    /// <summary>Locks or unlocks a pinned item's position.</summary>
    void ToggleLock(ClipItem item);

    void OpenSettings();

    /// <summary>Opens a file item with its own application.</summary>
    void OpenFile(ClipItem item);

    /// <summary>Highlights a file item in File Explorer.</summary>
    void RevealFile(ClipItem item);

    void SaveFileToDownloads(ClipItem item);

    /// <summary>Asks where to save the item, then saves it there.</summary>
    void SaveAs(ClipItem item);

    /// <summary>Sends the item to another device's clipboard.</summary>
    void Send(ClipItem item, DeviceEntry device);

    /// <summary>Adds files dropped onto a panel to the history.</summary>
    void SendFiles(IReadOnlyList<string> paths);

    /// <summary>Types a text item out as keystrokes.</summary>
    void TypeOut(ClipItem item);

    /// <summary>The local path of a file item for a drag, downloading it first if needed.</summary>
    Task<string> FileForDrag(ClipItem item);

    /// <summary>A drag ended before its download did: tell the user how it went.</summary>
    void FileDragAbandoned(ClipItem item, Task<string> download);

    /// <summary>A file item was dropped somewhere outside the panel.</summary>
    void FileDraggedOut(ClipItem item);
}
