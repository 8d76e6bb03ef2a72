/*
 * Builds the serialized server-info reply from three parts: the host's non-loopback IPv4
 * addresses, the speech voices installed for both the System.Speech (SAPI) and Windows OneCore
 * synthesizers, and the configured voice name. Each gathering step catches and logs its own
 * failures, so a failing source yields an empty or partial list instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Speech.Synthesis;
using Genetec.Sdk.Diagnostics.Logging.Core;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;


namespace SmartSearch.Plugin.Server.CustomRequst
{

    class ServerService
    {
        public  ServerService(RoleConfiguration cfg)
        {
            _cfg = cfg;
        }

        public byte[] Get()
        {
            // A null configuration or a null voice name gives an empty current voice name.
            var info = new GetServerInfo
            {
                serverAddresses = GetLocalIPv4Addresses(),
                voices = GetVoiceInfo(),
                curVoiceName = _cfg?.VoiceName ?? string.Empty
            };
            return info.Serialize();
        }

        private static List<string> GetLocalIPv4Addresses()
        {
            var list = new List<string>();
            try
            {
                // Only interfaces that are up and not loopback are scanned, and only IPv4 unicast
                // addresses that are not loopback are kept; an exception midway keeps the
                // addresses collected so far.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(addr.Address)) continue;

                        list.Add(addr.Address.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"GetLocalIPv4Addresses failed: {ex.Message}");
            }
            return list;
        }

        /// <summary>
        /// Names are prefixed "sapi:" or "onecore:", so voices from the two engines stay distinct
        /// in one list even when their display names match.
        /// </summary>
        private static List<ServerVoiceInfo> GetVoiceInfo()
        {
            var list = new List<ServerVoiceInfo>();

            try
            {
                using (var speech = new SpeechSynthesizer())
                {
                    // Only enabled SAPI voices are listed; gender and age are sent as their enum
                    // names.
                    list.AddRange(
                        speech.GetInstalledVoices()
                              .Where(v => v.Enabled)
                              .Select(v => new ServerVoiceInfo
                              {
                                  name   = "sapi:" + v.VoiceInfo.Name,
                                  desc   = v.VoiceInfo.Description,
                                  gender = v.VoiceInfo.Gender.ToString(),
                                  age    = v.VoiceInfo.Age.ToString()
                              })
                    );
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"GetInstalledVoices(SAPI) failed: {ex.Message}");
            }

            try
            {
                // OneCore voices whose display name contains "Online" are left out, and age is
                // sent as the fixed text "NotSet" because this list reads no age.
                list.AddRange(
                    Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
                          .Where(v => !v.DisplayName.Contains("Online"))
                          .Select(v => new ServerVoiceInfo
                          {
                              name   = "onecore:" + v.DisplayName,   
                              desc   = v.Description,
                              gender = v.Gender.ToString(),
                              age    = "NotSet"
                          })
                );
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"GetInstalledVoices(OneCore) failed: {ex.Message}");
            }
            return list;
        }

        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(ServerService));
        private readonly RoleConfiguration _cfg;
    }
}
