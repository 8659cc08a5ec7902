// Stand-in for the licensing library that the program names (TreeksLicensingLibrary2): a licence
// server that always refuses. It takes the start-up bytes without reading them, answers "not
// licensed" and refuses every activation, online or offline, so the program stays in trial mode.
using System.Security.Cryptography;
using System.Text;

namespace TreeksLicensingLibrary2
{
    public class TLL
    {
        public TLL(byte[] initChunk)
        {
        }

        public bool IsLicensed() => false;

        /// <summary>A hardware id computed from this machine's name, user, OS and processor count.</summary>
        public string GetHardwareId()
        {
            var machine = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}|{Environment.ProcessorCount}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machine));
            return string.Join("-", Convert.ToHexString(hash, 0, 16).Chunk(4).Select(c => new string(c)));
        }

        public bool ActivateOnline(string serialNumber, out string message)
        {
            message = $"Activation failed: the licence server refused the serial number \"{serialNumber}\".";
            return false;
        }

        public bool ActivateOffline(string licenseFilePath, out string message)
        {
            message = $"Activation failed: the licence file \"{Path.GetFileName(licenseFilePath)}\" is not valid for this machine.";
            return false;
        }
    }
}
