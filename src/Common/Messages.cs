/*
 * The typed bodies of the role's requests and replies, and the items they carry. Like the bodies
 * in ReqAndRespMessages they are plain public-field classes: the field names are the JSON names
 * the client and the server agree on. Id lists are ';'-separated, except SetCamAuth, CheckCamVersion
 * and UpgradeCam, whose cams are ','-separated.
 */
using System;
using System.Collections.Generic;
using SmartSearch.Plugin.Common.Request;

namespace SmartSearch.Plugin.Common
{
    public class ActionDataInfo
    {
        public Guid guid;
        public long ts;
        public string buildin;
        public string name;
        public string desc;
        public string icon;
        public string actionType;
        public string url;
        public string body;
        public string expected;
        public string cams;

        public ActionDataInfo Clone() => (ActionDataInfo)MemberwiseClone();

        public bool ContentEquals(ActionDataInfo other)
        {
            return other != null && guid == other.guid && ts == other.ts && buildin == other.buildin && name == other.name
                && desc == other.desc && icon == other.icon && actionType == other.actionType && url == other.url
                && body == other.body && expected == other.expected && cams == other.cams;
        }
    }

    public class PresetDataInfo
    {
        public Guid guid;
        public long ts;
        public string name;
        public Guid actionId;
        public string cams;

        public PresetDataInfo Clone() => (PresetDataInfo)MemberwiseClone();

        public bool ContentEquals(PresetDataInfo other)
        {
            return other != null && guid == other.guid && ts == other.ts && name == other.name
                && actionId == other.actionId && cams == other.cams;
        }
    }

    public class AudioFileInfo
    {
        public Guid guid;
        public long ts;
        public string name;
        public int rate;
        public int channels;
        public int bits;
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int duration;
        /// <summary>
        /// The whole WAV file.
        /// </summary>
        public byte[] data;
        public string buildin;
    }

    public class CamStatus
    {
        public Guid guid;
        public string camera;
        public string model;
        public string macAddr;
        public string netAddr;
        public string archiver;
        public string username;
        public string password;
        public string status;
        public string msType;

        public CamStatus Clone() => (CamStatus)MemberwiseClone();
    }

    public class CamUpgrade
    {
        public Guid guid;
        public string camera;
        public string model;
        public string macAddr;
        public string netAddr;
        public string archiver;
        public string status;
        public string currentVersion;
        public string onlineCheckStatus;
        public string newVersion;
        public string progress;
    }

    /// <summary>
    /// The camera of get.roi.status, set.roi.status and refresh.roi.data; status is read by
    /// set.roi.status only.
    /// </summary>
    public class RoiStatusReq : JsonMessage<RoiStatusReq>
    {
        public Guid guid;
        public RoiStatus status;
    }

    /// <summary>
    /// One camera's ROI status on the role and the RoiOperations bits of its operations still
    /// pending; the reply of the three ROI requests.
    /// </summary>
    public class GetRoiStatusResp : JsonMessage<GetRoiStatusResp>
    {
        public RoiStatus status;
        public RoiOperations operation;
    }

    /// <summary>
    /// The result of an action on one camera.
    /// </summary>
    public class ActionTestResult
    {
        public Guid guid;
        public string status;
    }

    public class GetActionList : JsonMessage<GetActionList>
    {
        public List<ActionDataInfo> list;
    }

    public class SetActionData : JsonMessage<SetActionData>
    {
        public List<ActionDataInfo> list;
    }

    public class DelActionData : JsonMessage<DelActionData>
    {
        public string ids;
    }

    public class ExecActionData : JsonMessage<ExecActionData>
    {
        public Guid actionId;
        public Guid cameraId;
    }

    /// <summary>
    /// Reply of the requests that return no data. An action run puts its status into message,
    /// ExecSuccess included.
    /// </summary>
    public class ExecResult : JsonMessage<ExecResult>
    {
        public string message;

        public bool IsOk => message == StatusValue.ExecSuccess;

        public static byte[] Ok() => new ExecResult { message = StatusValue.ExecSuccess }.Serialize();

        public static byte[] Fail(string message) => new ExecResult { message = message }.Serialize();
    }

    public class TestActionData : JsonMessage<TestActionData>
    {
        public ActionDataInfo item;
        public string voiceName;
    }

    public class TestActionResponse : JsonMessage<TestActionResponse>
    {
        public List<ActionTestResult> results;
    }

    public class GetPresetList : JsonMessage<GetPresetList>
    {
        public List<PresetDataInfo> list;
    }

    public class SetPresetData : JsonMessage<SetPresetData>
    {
        public List<PresetDataInfo> list;
    }

    public class DelPresetData : JsonMessage<DelPresetData>
    {
        public string ids;
    }

    public class GetAudioFile : JsonMessage<GetAudioFile>
    {
        public List<AudioFileInfo> list;
    }

    public class UploadAudioFile : JsonMessage<UploadAudioFile>
    {
        public List<AudioFileInfo> list;
    }

    public class DelAudioFile : JsonMessage<DelAudioFile>
    {
        public string ids;
    }

    public class GetCamStatus : JsonMessage<GetCamStatus>
    {
        public List<CamStatus> list;
    }

    public class SetCamAuth : JsonMessage<SetCamAuth>
    {
        public string cams;
        public string username;
        public string password;
    }

    public class GetCamUpgrade : JsonMessage<GetCamUpgrade>
    {
        public List<CamUpgrade> list;
    }

    public class CheckCamVersion : JsonMessage<CheckCamVersion>
    {
        public string cams;
    }

    public class UpgradeCam : JsonMessage<UpgradeCam>
    {
        public string cams;
    }
}
