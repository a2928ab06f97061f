// Stand-in for CredentialManagement, which wraps the Windows credential store: each credential is
// kept per Target in a file under the user's local application data, so Save in one process and
// Load in the next give it back.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        LocalComputer = 2
    }

    public class Credential : IDisposable
    {
        public string? Target { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

        private string? FilePath => string.IsNullOrEmpty(Target)
            ? null
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CredentialManagement",
                new string(Target.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".json");

        public bool Save()
        {
            if (FilePath is not { } path) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new StoredCredential(Username, Password)));
            return true;
        }

        public bool Load()
        {
            if (FilePath is not { } path || !File.Exists(path)) return false;
            var stored = JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(path));
            Username = stored?.Username;
            Password = stored?.Password;
            return stored is not null;
        }

        public bool Delete()
        {
            if (FilePath is not { } path || !File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        public void Dispose()
        {
        }

        private sealed record StoredCredential(string? Username, string? Password);
    }
}
