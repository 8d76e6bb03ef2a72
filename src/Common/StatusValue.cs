namespace SmartSearch.Plugin.Common
{
    /// <summary>
    /// Status strings shared by the client and the server; they travel on the wire and are
    /// compared with ==. AuthFailed and Unreachable are also the sentinel bodies of
    /// Web.ExecWebCall, so they never equal a camera reply.
    /// </summary>
    public static class StatusValue
    {
        public const string NoAuth = "no_auth";
        public const string Offline = "offline";
        public const string AuthFailed = "auth_failed";
        public const string Unreachable = "unreachable";
        public const string WaitRegister = "wait_register";
        public const string Registering = "registering";
        public const string Registered = "registered";
        public const string ExecFail = "exec_fail";
        public const string ExecSuccess = "exec_success";
        public const string ActionEmpty = "action_empty";
        public const string CameraNotFound = "camera_not_found";
        public const string UnsupportedAction = "unsupported_action";
        public const string HttpFailed = "http_failed";
        public const string ExpectedMismatch = "expected_mismatch";
        public const string AudioFileInvalid = "audio_file_invalid";
        public const string AudioFileNotFound = "audio_file_not_found";
        public const string TtsEmpty = "tts_empty";
        public const string AudioOutNotSupported = "audio_out_not_supported";
        public const string AudioInitFailed = "audio_init_failed";
        public const string CheckingOnline = "checking_online";
        public const string LatestVersion = "latest_version";
        public const string CheckFailed = "check_failed";
        public const string Available = "available";
    }

    /// <summary>
    /// Firmware upgrade progress. Complete is the text the camera reports after updateprogress=
    /// once its download is done; numbers in between are percentages.
    /// </summary>
    public static class ProgressValue
    {
        public const string Init = "init";
        public const string ReadyToUpgrade = "ready";
        public const string Complete = "100";
        public const string Fail = "fail";
        public const string Success = "success";
    }

    /// <summary>
    /// Stored in the buildin VARCHAR(32) column; null counts as user defined.
    /// </summary>
    public static class BuiltinKind
    {
        public const string Builtin = "builtin";
        public const string UserDefine = "userdefine";
    }

    /// <summary>
    /// Kind of a custom action, stored in the actionType VARCHAR(32) column. For AudioFile the
    /// action's url holds the audio guid; for AudioSpeech its body holds the text.
    /// </summary>
    public static class ActionType
    {
        public const string HttpGet = "http_get";
        public const string HttpPost = "http_post";
        public const string AudioFile = "audio_file";
        public const string AudioSpeech = "audio_speech";
    }
}
