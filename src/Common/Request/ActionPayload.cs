namespace SmartSearch.Plugin.Common.Request
{
    /// <summary>
    /// 动作请求负载
    /// </summary>
    public class ActionPayload : JsonMessage<ActionPayload>
    {
        /// <summary>
        /// 是否同步至摄像机
        /// </summary>
        public bool applySource;

        /// <summary>
        /// 摄像机列表
        /// </summary>
        public string cams;
    }
}
