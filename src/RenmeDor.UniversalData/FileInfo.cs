using System;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Where a file source lives on the network, and the account that reads it (DefaultCredentials:
    /// the site's own; else Username with Password, kept encrypted with CryptoService).
    /// </summary>
    [Serializable]
    public class FileInfo
    {
        public string FileLocation = string.Empty;
        public bool DefaultCredentials = true;
        public string Username = string.Empty;
        public string Password = string.Empty;

        public void CopyFrom(FileInfo other)
        {
            FileLocation = other.FileLocation;
            DefaultCredentials = other.DefaultCredentials;
            Username = other.Username;
            Password = other.Password;
        }

        /// <summary>
        /// True when the file can be seen (by the current account).
        /// </summary>
        public bool Exists
        {
            get { return !string.IsNullOrEmpty(FileLocation) && System.IO.File.Exists(FileLocation); }
        }
    }
}
