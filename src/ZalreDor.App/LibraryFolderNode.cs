using System.Collections.ObjectModel;
using System.IO;

namespace ZalreDor.App;

/// <summary>
/// A node of the library folder tree. File-system children are read only when the node is
/// expanded; until then a placeholder child makes the node expandable.
/// </summary>
public sealed class LibraryFolderNode
{
    private bool _lazyLoading;
    private bool _childrenLoaded;

    /// <summary>
    /// A node without a path (such as "Alle Titel") never gets children. With loadChildren the
    /// node's subfolders are loaded on expansion; without it only after EnableLazyLoading.
    /// </summary>
    public LibraryFolderNode(string name, string? fullPath, int count, bool loadChildren = true)
    {
        Name = name;
        FullPath = fullPath;
        Count = count;
        if (loadChildren)
        {
            EnableLazyLoading();
        }
    }

    private LibraryFolderNode()
    {
        Name = "Wird geladen …";
        IsPlaceholder = true;
    }

    public string Name { get; }
    public string? FullPath { get; }
    public int Count { get; }
    public bool IsPlaceholder { get; }
    public ObservableCollection<LibraryFolderNode> Children { get; } = new();

    public void EnableLazyLoading()
    {
        if (_lazyLoading || _childrenLoaded || IsPlaceholder || string.IsNullOrWhiteSpace(FullPath))
        {
            return;
        }

        _lazyLoading = true;
        Children.Add(new LibraryFolderNode());
    }

    /// <summary>
    /// Replaces the placeholder with one lazy node per visible subfolder, counted with the given
    /// function. Runs once per node; hidden, system and linked folders are left out, and an
    /// unreadable folder simply stays without children.
    /// </summary>
    public void LoadFileSystemChildren(Func<string, int> countTracks)
    {
        if (!_lazyLoading || _childrenLoaded)
        {
            return;
        }

        _childrenLoaded = true;
        Children.Clear();
        try
        {
            foreach (var directory in new DirectoryInfo(FullPath!).EnumerateDirectories().OrderBy(directory => directory.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if ((directory.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                {
                    continue;
                }

                Children.Add(new LibraryFolderNode(directory.Name, directory.FullName, countTracks(directory.FullName)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }
}
