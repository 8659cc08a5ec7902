using System.Diagnostics;

namespace LanvaTor.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Opens a URL or a file with the system's default handler. A machine with no handler for
        /// it leaves the call without effect.
        /// </summary>
        public static Task OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Saves the attachment under its own name in a new temporary folder, opens it and returns
        /// its path.
        /// </summary>
        public static async Task<string> SaveAndOpenAttachment(Aspose.Email.Attachment attachment)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var path = Path.Combine(folder, string.Join("_", attachment.Name.Split(Path.GetInvalidFileNameChars())));
            await using (var stream = File.Create(path))
            {
                attachment.Save(stream);
            }
            await OpenUrl(path);
            return path;
        }
    }
}
