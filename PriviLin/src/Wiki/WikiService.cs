using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriviLin;

namespace PriviLin.Wiki;

public class WikiService
{
    /// <summary>
    /// WikiService: lädt die Ordner-/Dateistruktur aus dem angegebenen Wiki-Root.
    /// Der Wiki-Root kann relativ zur Anwendung (zusätzlicher Ordner) oder ein absoluter Pfad sein.
    /// </summary>
    public WikiService(string? wikiRoot = null)
    {
        // A configured storage path in Global takes precedence, and the wikiRoot argument is then
        // ignored.
        if (Global._instance != null && !string.IsNullOrWhiteSpace(Global._instance.wiki_storage_path))
        {
            var storagePath = PathUtilities.NormalizeFileSystemPath(Global._instance.wiki_storage_path);
            // A relative path resolves against the current working directory at construction time,
            // not against the executable's folder.
            WikiRootFullPath = Path.IsPathRooted(storagePath) ? storagePath : Path.Combine(Directory.GetCurrentDirectory(), storagePath);
            // In this branch WikiRoot holds the absolute path. In the other branch it keeps the
            // normalized argument, which may be relative.
            WikiRoot = WikiRootFullPath;
            return;
        }
        if (wikiRoot == null)
        {
            wikiRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "privilin", "wiki");
        }
        wikiRoot = PathUtilities.NormalizeFileSystemPath(wikiRoot);

        WikiRoot = wikiRoot;
        WikiRootFullPath = Path.IsPathRooted(wikiRoot) ? wikiRoot : Path.Combine(Directory.GetCurrentDirectory(), wikiRoot);
    }
    public string WikiRoot { get; }
    public string WikiRootFullPath { get; }

    /// <summary>
    /// Liest die obere Ebene (Ordner und .md-Dateien) unter dem Wiki-Root aus.
    /// </summary>
    public List<WikiItem> GetRootItems()
    {
        var list = new List<WikiItem>();
        // A missing root yields an empty list instead of throwing.
        if (!Directory.Exists(WikiRootFullPath)) return list;

        var root = new DirectoryInfo(WikiRootFullPath);

        // erst Unterordner
        foreach (var dir in root.GetDirectories())
        {
            list.Add(BuildFolderItem(dir));
        }

        // dann nur .md-Dateien
        foreach (var file in root.GetFiles("*.md"))
        {
            list.Add(new WikiItem
            {
                Name = file.Name,
                Path = file.FullName,
                IsFolder = false
            });
        }

        // sortieren: erst Ordner, dann Dateien
        return list.OrderBy(i => i.IsFolder ? 0 : 1).ToList();
    }

    /// <summary>
    /// Rekursives Laden eines Ordners + Unterordner + .md-Dateien
    /// </summary>
    WikiItem BuildFolderItem(DirectoryInfo dir)
    {
        var folderItem = new WikiItem
        {
            Name = dir.Name,
            Path = dir.FullName,
            IsFolder = true
        };

        // weiter nach unten
        foreach (var subDir in dir.GetDirectories())
        {
            // Every subfolder is followed with no depth limit, so folders without any .md files
            // still appear as tree nodes.
            folderItem.Children.Add(BuildFolderItem(subDir));
        }

        foreach (var file in dir.GetFiles("*.md"))
        {
            folderItem.Children.Add(new WikiItem
            {
                Name = file.Name,
                Path = file.FullName,
                IsFolder = false
            });
        }

        return folderItem;
    }

    /// <summary>
    /// Liest den Textinhalt eines Markdown-Eintrags.
    /// </summary>
    public async Task<string?> LoadFileContentAsync(string path)
    {
        // A missing file returns null rather than throwing, so callers must handle null.
        if (!File.Exists(path))
            return null;
        return await File.ReadAllTextAsync(path);
    }
}
