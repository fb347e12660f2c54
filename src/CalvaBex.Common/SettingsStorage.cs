/*
 * Reads typed sections from one JSON settings file and writes per-machine connection records back
 * into it. Every getter re-reads and parses the whole file under a lock, so edits made on disk
 * show up on the next call. A missing or unreadable file or section gives defaults instead of
 * exceptions. Connection passwords are encrypted through CredentialManager on write and decrypted
 * on read. Writes merge into the existing file and replace only the given machine's entry.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvaBex.Common
{
    public class SettingsStorage
    {
        private readonly object fileLock = new object();
        private readonly string settingsPath;
        /// <summary>
        /// Stops the missing-file warning from repeating while the file stays absent. It is reset
        /// once the file reappears.
        /// </summary>
        private bool missingLogged;

        public SettingsStorage(string settingsPath)
        {
            this.settingsPath = settingsPath;
        }

        public RegistrationData GetRegistrationData()
        {
            return GetSection<RegistrationData>("Registration") ?? new RegistrationData();
        }

        public string GetApiUrl()
        {
            return GetSection<string>("ApiUrl") ?? string.Empty;
        }

        public string GetPublicIPUrl()
        {
            return GetSection<string>("PublicIPUrl") ?? string.Empty;
        }

        public string PrefferedRelayServer()
        {
            return GetSection<string>("PrefferedRelayServer") ?? string.Empty;
        }

        /// <summary>
        /// Unlike the other getters, this one returns null when the section is absent.
        /// </summary>
        public ProxyServers NearestServers()
        {
            return GetSection<ProxyServers>("NearestServers");
        }

        public Features GetFeatures()
        {
            return GetSection<Features>("Features") ?? new Features();
        }

        public bool GetShowAccessDetailsFeature()
        {
            return GetFeatures().ShowAccessDetails;
        }

        public HostAccessControlSettings GetAccessControlSettings()
        {
            return GetSection<HostAccessControlSettings>("AccessControlSettings") ?? new HostAccessControlSettings();
        }

        public bool GetConnectionSettings(string machineId, out ConnectionInfo info)
        {
            info = null;
            try
            {
                JObject connections = ReadSettings()["ConnectionInfo"] as JObject;
                // A null machine id is looked up as an empty key. A missing or non-object entry
                // returns false, and info stays null.
                JToken entry = connections?[machineId ?? string.Empty];
                if (entry == null || entry.Type != JTokenType.Object)
                {
                    return false;
                }

                info = entry.ToObject<ConnectionInfo>();
                // A failed decrypt returns an empty string, so the caller sees an empty password
                // rather than an error.
                if (!string.IsNullOrEmpty(info.Password))
                {
                    info.Password = CredentialManager.Instance.decrypt(info.Password);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetConnectionSettings: " + ex.Message);
            }
            return false;
        }

        public void SetConnectionSettings(string machineId, ConnectionInfo info)
        {
            try
            {
                // Serialises every public property, including the plain password, which is then
                // replaced by its encrypted form.
                JObject entry = JObject.FromObject(info);
                if (!string.IsNullOrEmpty(info.Password))
                {
                    entry["Password"] = CredentialManager.Instance.encrypt(info.Password);
                }

                lock (fileLock)
                {
                    // The read, modify and write happen under one lock, so calls on this instance
                    // don't interleave and lose each other's entries. If the existing file is
                    // corrupt, Parse throws, and the write is skipped and logged instead of
                    // replacing the file.
                    JObject settings = File.Exists(settingsPath) ? JObject.Parse(File.ReadAllText(settingsPath)) : new JObject();
                    JObject connections = settings["ConnectionInfo"] as JObject;
                    if (connections == null)
                    {
                        connections = new JObject();
                        settings["ConnectionInfo"] = connections;
                    }
                    // Replaces any earlier record for this machine id as a whole.
                    connections[machineId] = entry;

                    // Makes sure the folder exists before the first write.
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                    File.WriteAllText(settingsPath, settings.ToString(Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SetConnectionSettings: " + ex.Message);
            }
        }

        /// <summary>
        /// A JSON null section counts as absent. A type mismatch throws inside ToObject and is
        /// logged. Both give default(T), which is null for the class and string sections.
        /// </summary>
        private T GetSection<T>(string key)
        {
            try
            {
                JToken section = ReadSettings()[key];
                if (section != null && section.Type != JTokenType.Null)
                {
                    return section.ToObject<T>();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetSection " + key + ": " + ex.Message);
            }
            return default(T);
        }

        /// <summary>
        /// Always returns an object, empty when the file is missing or fails to parse, so callers
        /// can index it without null checks.
        /// </summary>
        private JObject ReadSettings()
        {
            try
            {
                lock (fileLock)
                {
                    if (File.Exists(settingsPath))
                    {
                        missingLogged = false;
                        return JObject.Parse(File.ReadAllText(settingsPath));
                    }

                    if (!missingLogged)
                    {
                        missingLogged = true;
                        LogWriter.Warning("Settings file not found, using defaults: " + settingsPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ReadSettings: " + ex.Message);
            }
            return new JObject();
        }
    }
}
