/*
 * Reads Epic Online Services client settings from a key=value text file into five required
 * strings. Load skips lines starting with #, ; or [ and matches keys case-insensitively. A later
 * line overwrites an earlier one with the same key. It throws if the file is absent or any
 * required value is missing or blank. DefaultPath names a file under the user's local application
 * data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class EosConfiguration
    {
        public string ProductId;
        public string SandboxId;
        public string DeploymentId;
        public string ClientId;
        public string ClientSecret;

        public static EosConfiguration Load(string path)
        {
            if (!File.Exists(path))
                throw new InvalidOperationException("EOS client configuration is missing: " + path);
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("["))
                    continue;
                int separator = line.IndexOf('=');
                // Lines with no '=' or with '=' first are dropped. Only the first '=' splits, so
                // "ClientId = a=b" stores key ClientId with value "a=b".
                if (separator > 0) values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            // Throws with the key's name when the value is absent or only whitespace, so the first
            // missing setting is reported.
            Func<string, string> required = delegate(string key)
            {
                string result;
                if (!values.TryGetValue(key, out result) || string.IsNullOrWhiteSpace(result))
                    throw new InvalidOperationException("EOS configuration requires " + key + ".");
                return result;
            };
            return new EosConfiguration
            {
                ProductId = required("ProductId"), SandboxId = required("SandboxId"),
                DeploymentId = required("DeploymentId"), ClientId = required("ClientId"),
                ClientSecret = required("ClientSecret")
            };
        }

        public static string DefaultPath
        {
            get
            {
                // Bloodlink/eos-client.cfg is joined onto the per-user local application data
                // folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Bloodlink", "eos-client.cfg");
            }
        }
    }
}
