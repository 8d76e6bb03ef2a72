/*
 * Defines the messages exchanged with the server. Generic envelopes pair a command name with a
 * byte or string payload, and matching replies carry a byte or string value. Typed bodies built on
 * JsonMessage describe role settings, server information, plate-recognition sync and unified
 * camera login. The envelopes are marked for data-contract serialization, and their setters are
 * reachable only from their own constructors, so a message is fixed once built. The typed bodies
 * are plain public-field classes, and UpdateRoleConfig uses nullable fields so a request can leave
 * a setting untouched.
 */
using SmartSearch.Plugin.Common.Report;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SmartSearch.Plugin.Common.Request
{
    /// <summary>
    /// Request envelope; its DataMember attributes set no Name, so the members go out under the
    /// property names Cmd and Value.
    /// </summary>
    [DataContract]
    internal class ReqBytes
    {
        /// <summary>
        /// The private setter limits assignment in code to the constructor, while data-contract
        /// serialization can still fill it when reading a message.
        /// </summary>
        [DataMember]
        public string Cmd { get; private set; }

        [DataMember]
        public byte[] Value { get; private set; }

        /// <summary>
        /// This is the only constructor, so every request names its command up front; neither
        /// argument is checked, and a null payload is stored as is.
        /// </summary>
        public ReqBytes(string cmd, byte[] val)
        {
            Cmd = cmd;
            Value = val;
        }
    }

    /// <summary>
    /// Same shape as ReqBytes, with the payload as text instead of bytes.
    /// </summary>
    [DataContract]
    internal class ReqString
    {
        [DataMember]
        public string Cmd { get; private set; }

        [DataMember]
        public string Value { get; private set; }

        public ReqString(string cmd, string val)
        {
            Cmd = cmd;
            Value = val;
        }
    }

    /// <summary>
    /// Reply counterpart of ReqBytes: it carries only a Value and no command name.
    /// </summary>
    [DataContract]
    internal class RespBytes
    {
        [DataMember]
        public byte[] Value { get; private set; }

        /// <summary>
        /// Private, so code outside the class cannot build a reply without a value.
        /// </summary>
        private RespBytes()
        {

        }

        public RespBytes(byte[] val)
        {
            Value = val;
        }
    }

    /// <summary>
    /// Text reply that follows the same pattern as RespBytes.
    /// </summary>
    [DataContract]
    internal class RespString
    {
        [DataMember]
        public string Value { get; private set; }

        private RespString()
        {

        }

        public RespString(string val)
        {
            Value = val;
        }
    }

    /// <summary>
    /// Update Role Config, according to http post {"cmd":"update_role_config", "value": UpdateRoleConfig}
    /// </summary>
    public class UpdateRoleConfig : JsonMessage<UpdateRoleConfig>
    {
        /// <summary>
        /// timestamp of Miilli-Second
        /// </summary>
        public long ts;

        /// <summary>
        /// tile show
        ///  no value: NOT modified
        /// </summary>
        public int? tileShow;

        /// <summary>
        /// refresh frequency
        ///  no value: NOT modified
        /// </summary>
        public RefreshFrequencyKind? refreshFrequency;

        /// <summary>
        /// 
        ///  no value: NOT modified
        /// </summary>
        public LprSettings lpr;

        /// <summary>
        /// A request omits this by leaving it null; unlike the fields above it needs no nullable
        /// wrapper, because string is a reference type.
        /// </summary>
        public string voiceName;
    };

    /// <summary>
    /// Role.LprSetting
    /// </summary>
    public class LprSettings
    {
        /// <summary>
        /// 0: disable, 1: enable
        ///  no value: NOT modified
        /// </summary>
        public bool enable;

        /// <summary>
        /// 80 - 64535
        ///  no value: NOT modified
        /// </summary>
        public int httpPort;

        /// <summary>
        /// NOT allow to set certificate in client
        ///  no value: NOT modified
        /// </summary>
        public bool useHttps;

        /// <summary>
        /// Lpr disk server
        ///  no value: NOT modified
        /// </summary>
        public string serverAddress;
    };

    /// <summary>
    /// One entry in GetServerInfo.voices; all four fields are free strings, so gender and age carry
    /// no type or range checks here.
    /// </summary>
    public class ServerVoiceInfo
    {
        public string name;
        public string desc;
        public string gender;
        public string age;
    }

    /// <summary>
    /// GetServerInfo, according to http post {"cmd":GetServerInfo}
    /// </summary>
    public class GetServerInfo : JsonMessage<GetServerInfo>
    {
        public List<string> serverAddresses;   /* Network card IP address of the single-machine server */
        public List<ServerVoiceInfo> voices;   /* Server-Supported Language/Sound Models */

        /// <summary>
        /// The marker is the literal string 'none', which callers must test separately from a null
        /// or empty value.
        /// </summary>
        public string curVoiceName;            /* Currently effective language, if it is 'none', then it means the server has not set this configuration */
    };

    /// <summary>
    /// SyncLpr result
    /// </summary>
    public class SyncLprResult
    {
        /// <summary>
        /// camera guid
        /// </summary>
        public System.Guid guid;

        /// <summary>
        /// sync status: 
        /// "synchronizing" : already load license and synchronizing settings with disk server -> otherwise return
        /// "success":   load license success and set Features::OnlyOneGPU
        /// "fail":      load license failed(exist in export directory) or could not control camera
        /// </summary>
        public string status;
    }

    /// <summary>
    /// SyncLpr response msg, according to http post {"cmd":"sync_role_lpr"}
    /// </summary>
    public class SyncLprResponse : JsonMessage<SyncLprResponse>
    {
        /// <summary>
        /// list of single camera sync results
        /// </summary>
        public List<SyncLprResult> results;
    };

    /// <summary>
    /// Exec Unified Authentication, according to http post {"cmd":"exec_unified_auth"}
    /// </summary>
    public class ExecUnifiedAuth : JsonMessage<ExecUnifiedAuth>
    {
        /// <summary>
        /// Designated channel list, separated by commas, e.g.: "8bf03a3b-4665-4782-8041-2265a833ec26,f324498f-c676-7346-643d-5654a9108a29"
        /// </summary>
        public string cams;

        /// <summary>
        /// 1 to enable , 0 to disable
        /// </summary>
        public int enable;
    };

    /// <summary>
    /// ExecUnifiedAuth result
    /// </summary>
    public class UnifiedAuthResult
    {
        /// <summary>
        /// camera guid
        /// </summary>
        public System.Guid guid;

        /// <summary>
        /// auth status: 
        /// "success":   authentication successful, enable unified authentication on this camera
        /// "failed":    authentication failed
        /// </summary>
        public string status;
    }

    /// <summary>
    /// ExecUnifiedAuth response msg, according to http post {"cmd":"exec_unified_auth"}
    /// </summary>
    public class ExecUnifiedAuthResponse : JsonMessage<ExecUnifiedAuthResponse>
    {
        /// <summary>
        /// list of single camera sync results
        /// </summary>
        public List<UnifiedAuthResult> results;
    };
}
