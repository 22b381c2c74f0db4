using NetProxy.Library.Payloads.ReliableMessages.Queries;

namespace NetProxy.Service
{
    /// <summary>
    /// Walks a folder on the file system, for the browse dialog a manager opens from a settings
    /// box (the log files, the certificates, the web root). The drives, then the folders and the
    /// files under each, folders first and each group by name.
    /// </summary>
    internal static class NpFileBrowser
    {
        /// <summary>
        /// The most entries one listing returns. Past it the reply is marked Truncated and the rest
        /// are dropped.
        /// </summary>
        private const int MaximumEntries = 5000;

        /// <summary>
        /// A relative path is taken from baseDirectory. Any failure ends up in reply.Message rather
        /// than being thrown, so the caller always gets a reply.
        /// </summary>
        public static QueryBrowseReply Browse(QueryBrowse query, string baseDirectory)
        {
            var reply = new QueryBrowseReply();

            try
            {
                //  People paste quoted paths and give relative ones.
                var path = (query.Path ?? string.Empty).Trim().Trim('"');

                //  Nothing yet - the drives.
                if (path.Length == 0)
                {
                    ListRoots(reply, query);
                    return reply;
                }

                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(baseDirectory, path);
                }
                // Resolves "." and ".." segments, e.g. "certs\..\logs" under the base becomes the
                // base's "logs" folder.
                path = Path.GetFullPath(path);

                //  A folder: keep the drive root's separator, drop any other.
                if (!string.Equals(Path.GetPathRoot(path), path, StringComparison.Ordinal))
                {
                    // "C:\Logs\" becomes "C:\Logs", but "C:\" keeps its separator, since "C:"
                    // alone is not the drive's root.
                    path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }

                //  A file - select it, and list the folder it is in.
                if (File.Exists(path))
                {
                    reply.Selected = Path.GetFileName(path);
                    // A root has no directory name (null). The empty string then falls through to
                    // the drive list.
                    path = Path.GetDirectoryName(path) ?? string.Empty;
                }

                //  A path that does not exist - walk up to the nearest folder that does.
                while (path.Length > 0 && !Directory.Exists(path))
                {
                    // Drops one segment per step, e.g. "C:\a\b\missing" becomes "C:\a\b". Past the
                    // root the path is empty and the loop ends.
                    path = Path.GetDirectoryName(path) ?? string.Empty;
                }

                //  Nothing of it exists - back to the drives.
                if (path.Length == 0)
                {
                    // No folder is listed, so nothing can be selected.
                    reply.Selected = null;
                    ListRoots(reply, query);
                    return reply;
                }

                ListFolder(reply, query, path);
            }
            catch (Exception ex)
            {
                reply.Message = ex.GetBaseException().Message;
            }

            return reply;
        }

        private static void ListRoots(QueryBrowseReply reply, QueryBrowse query)
        {
            // An empty Path and a null Parent mark the drive list itself, with nothing above it.
            reply.Path = string.Empty;
            reply.Parent = null;

            if (OperatingSystem.IsWindows())
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        // IsReady and VolumeLabel can throw, e.g. for an empty or disconnected
                        // drive. Such a drive is skipped, and a failed label just shows the bare
                        // name.
                        if (!drive.IsReady)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    var label = string.Empty;
                    try
                    {
                        label = drive.VolumeLabel;
                    }
                    catch { }

                    reply.Entries.Add(new NpBrowseEntry
                    {
                        Name = label.Length > 0 ? drive.Name + " (" + label + ")" : drive.Name,
                        FullPath = drive.Name,
                        IsDirectory = true,
                    });
                }
            }
            else
            {
                //  UNIX, macOS - there are no drives.
                ListFolder(reply, query, Path.DirectorySeparatorChar.ToString());
            }
        }

        private static void ListFolder(QueryBrowseReply reply, QueryBrowse query, string path)
        {
            reply.Path = path;

            //  Up from the drive's root is the drives.
            var up = string.Equals(Path.GetPathRoot(path), path, StringComparison.Ordinal)
                ? null
                : Directory.GetParent(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
            // On Windows an empty Parent leads back to the drive list. Elsewhere "/" has no parent
            // (null).
            reply.Parent = up ?? (OperatingSystem.IsWindows() ? string.Empty : null);

            // Extensions match with or without the dot and in any case: "pfx" and ".PFX" both
            // match "site.pfx". An empty set lets every file through.
            var extensions = query.Extensions.Where(o => !string.IsNullOrWhiteSpace(o))
                .Select(o => o.Trim().StartsWith('.') ? o.Trim() : "." + o.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Entries the service cannot read are skipped instead of failing the whole listing.
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,
            };

            var folder = new DirectoryInfo(path);
            var entries = new List<NpBrowseEntry>();

            foreach (var info in folder.EnumerateFileSystemInfos("*", options))
            {
                var directory = info.Attributes.HasFlag(FileAttributes.Directory);

                // Folders are always listed; only files are filtered.
                if (!directory)
                {
                    if (query.FoldersOnly)
                    {
                        continue;
                    }
                    if (extensions.Count > 0 && !extensions.Contains(info.Extension))
                    {
                        continue;
                    }
                }

                // Checked after the filters, so skipped files do not count. A listing never holds
                // more than MaximumEntries.
                if (entries.Count >= MaximumEntries)
                {
                    reply.Truncated = true;
                    break;
                }

                entries.Add(new NpBrowseEntry
                {
                    Name = info.Name,
                    FullPath = info.FullName,
                    IsDirectory = directory,
                    Size = (info as FileInfo)?.Length ?? 0,
                    ModifiedUtc = info.LastWriteTimeUtc,
                });
            }

            //  Folders first, each group by name.
            reply.Entries.AddRange(entries.OrderByDescending(o => o.IsDirectory).ThenBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase));
        }
    }
}
