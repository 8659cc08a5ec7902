// Stand-in for the paid Aspose.Email library (not used here). NOT Outlook's PST format: no served
// package writes that, so PersonalStorage keeps its own container, a ZIP archive with a folder per
// storage folder (its ".folder" entry holds the container class) and one EML per message.
using System.IO.Compression;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion { Ansi, Unicode }

    public class PersonalStorage : IDisposable
    {
        private const string FolderEntry = ".folder";
        private readonly ZipArchive archive;
        private int messageCount;

        private PersonalStorage(ZipArchive archive)
        {
            this.archive = archive;
            RootFolder = new FolderInfo(this, "", "");
        }

        public FolderInfo RootFolder { get; }

        /// <summary>
        /// The format version is ignored here, whereas Aspose writes an ANSI or a Unicode PST as
        /// asked.
        /// </summary>
        public static PersonalStorage Create(Stream stream, FileFormatVersion version) =>
            new(new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true));

        public static PersonalStorage FromStream(Stream stream)
        {
            var storage = new PersonalStorage(new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true));
            foreach (var entry in storage.archive.Entries.Where(e => e.Name == FolderEntry).OrderBy(e => e.FullName.Length))
            {
                var names = entry.FullName.Split('/')[..^1];
                var parent = storage.RootFolder;
                foreach (var name in names[..^1]) parent = parent.GetSubFolder(name);
                using var reader = new StreamReader(entry.Open());
                parent.SubFolders.Add(new FolderInfo(storage, names[^1], parent.Path + names[^1] + "/") { ContainerClass = reader.ReadToEnd() });
            }
            return storage;
        }

        internal void WriteFolder(FolderInfo folder)
        {
            using var writer = new StreamWriter(archive.CreateEntry(folder.Path + FolderEntry).Open());
            writer.Write(folder.ContainerClass);
        }

        internal void WriteMessage(FolderInfo folder, Mapi.MapiMessage message)
        {
            using var stream = archive.CreateEntry($"{folder.Path}{++messageCount:D6}.eml").Open();
            message.Save(stream, SaveOptions.DefaultEml);
        }

        public void Dispose() => archive.Dispose();
    }

    public class FolderInfo
    {
        private readonly PersonalStorage storage;

        internal FolderInfo(PersonalStorage storage, string name, string path)
        {
            this.storage = storage;
            DisplayName = name;
            Path = path;
        }

        internal string Path { get; }
        internal List<FolderInfo> SubFolders { get; } = new();

        public string DisplayName { get; }
        public string ContainerClass { get; internal init; } = "IPF.Note";

        public IEnumerable<FolderInfo> EnumerateFolders() => SubFolders;

        /// <summary>The direct subfolder of that name, or null.</summary>
        public FolderInfo GetSubFolder(string name) => SubFolders.FirstOrDefault(f => f.DisplayName == name);

        public FolderInfo AddSubFolder(string name)
        {
            var folder = new FolderInfo(storage, name, Path + name.Replace('/', '_') + "/");
            storage.WriteFolder(folder);
            SubFolders.Add(folder);
            return folder;
        }

        public void AddMessage(Mapi.MapiMessage message) => storage.WriteMessage(this, message);
    }
}
