namespace Bowerbird.Core;

/// <summary>
/// The three places a store lives: the history database, the images directory, and
/// optionally the files directory.
/// </summary>
public sealed record StoreLocation(string DatabasePath, string ImagesDirectory, string? FilesDirectory = null)
{
	/// <summary>
	/// The three paths under one directory: <c>history.sqlite</c>, <c>Images</c>, and
	/// <c>Files</c>.
	/// </summary>
	public static StoreLocation InDirectory(string directory) => new(
		Path.Combine(directory, "history.sqlite"),
		Path.Combine(directory, "Images"),
		Path.Combine(directory, "Files"));
}
