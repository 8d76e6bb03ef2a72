/*
 * Holds the add-on's role settings as public fields, writes them to UTF-8 JSON text and reads them
 * back with DataContractJsonSerializer. Load parses new text into a temporary instance, copies
 * each field that differs, raises PropertyChanged for it and collects flags of what changed.
 * Handlers run during Load, after their field is assigned, so they see the new value, but the
 * returned flags are not yet known to them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SmartSearch.Plugin.Common
{
    public class RoleConfiguration : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by Deserialize; Serialize builds its own serializer on every call.
        /// </summary>
        private static readonly DataContractJsonSerializer s_serializer = new DataContractJsonSerializer(typeof(RoleConfiguration));

        public long TsConfig;

        public long TsCamAuth;

        public int TileShow;

        /// <summary>
        /// This default applies when Deserialize gets null or empty text and returns a fresh
        /// instance.
        /// </summary>
        public int LprPort = 41080;

        public Request.RefreshFrequencyKind RefreshFrequency;

        public bool LprEnable;

        public bool LprUseHttps;

        public string LprServerAddress;

        public string VoiceName;

        /// <summary>
        /// 配置属性变更事件。
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public string Serialize()
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(RoleConfiguration));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, this);
                // The bytes are decoded as UTF-8, matching the encoding Deserialize uses to turn
                // the text back into bytes.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static RoleConfiguration Deserialize(string value)
        {
            // Null or empty text yields an instance with field defaults, so Load then compares
            // against zeros, nulls, false and port 41080, resetting any field that differs.
            if (string.IsNullOrEmpty(value))
            {
                return new RoleConfiguration();
            }

            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(value)))
            {
                return (RoleConfiguration)s_serializer.ReadObject(ms);
            }
        }

        /// <summary>
        /// Loads a serialized role configuration and returns changed group bits.
        /// </summary>
        public RoleConfigurationChange Load(string value)
        {
            RoleConfiguration cfg = Deserialize(value);
            RoleConfigurationChange changed = RoleConfigurationChange.None;

            // Each field is compared with the parsed copy, and only differences are copied,
            // flagged and announced, so reloading identical text returns None and raises no
            // events.
            if (TsConfig != cfg.TsConfig)
            {
                TsConfig = cfg.TsConfig;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(TsConfig));
            }

            if (TsCamAuth != cfg.TsCamAuth)
            {
                TsCamAuth = cfg.TsCamAuth;
                changed |= RoleConfigurationChange.TsCamAuth;
                OnPropertyChanged(nameof(TsCamAuth));
            }

            // TileShow and every later setting report under the TsConfig flag, and only TsCamAuth
            // has its own, so callers cannot tell a timestamp change from a display or server
            // change; for example, a change of LprPort alone from 41080 to 8080 returns just
            // TsConfig.
            if (TileShow != cfg.TileShow)
            {
                TileShow = cfg.TileShow;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(TileShow));
            }

            if (RefreshFrequency != cfg.RefreshFrequency)
            {
                RefreshFrequency = cfg.RefreshFrequency;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(RefreshFrequency));
            }

            if (LprPort != cfg.LprPort)
            {
                LprPort = cfg.LprPort;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(LprPort));
            }

            if (LprEnable != cfg.LprEnable)
            {
                LprEnable = cfg.LprEnable;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(LprEnable));
            }

            if (LprUseHttps != cfg.LprUseHttps)
            {
                LprUseHttps = cfg.LprUseHttps;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(LprUseHttps));
            }

            // Ordinal comparison counts a case difference as a change, and null and empty are
            // distinct, so going from null to an empty string raises an event.
            if (!string.Equals(LprServerAddress, cfg.LprServerAddress, StringComparison.Ordinal))
            {
                LprServerAddress = cfg.LprServerAddress;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(LprServerAddress));
            }

            if (!string.Equals(VoiceName, cfg.VoiceName, StringComparison.Ordinal))
            {
                VoiceName = cfg.VoiceName;
                changed |= RoleConfigurationChange.TsConfig;
                OnPropertyChanged(nameof(VoiceName));
            }

            return changed;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Load always passes the name explicitly, and with no subscriber the call does
            // nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
