/*
 * Supplies localized user-interface strings, looked up by key in an embedded resource set in the
 * workspace language. All public text is exposed through nested static classes whose
 * expression-bodied properties call one private lookup, so each read goes to the resource manager
 * with the culture in effect at that moment. There are three kinds of member: plain labels, format
 * templates that callers fill with string.Format, and Localize* methods. The Localize* methods map
 * raw status, progress and voice values onto keys and pass unknown values through. A missing key
 * shows the key text itself rather than failing.
 */
using System;
using System.Globalization;
using System.Resources;

namespace SmartSearch.Plugin.Common.Resources
{
    /// <summary>
    /// Most nested class paths mirror their resource key, e.g. TileWidget.Tooltip.Show reads
    /// "TileWidget_Tooltip_Show", but only the literal passed to Get matters. A few properties use
    /// keys outside that pattern: RoleConfig.Tab.CustomActions reads "ActionMgr_Tab_CustomActions"
    /// and ActionPreset.Error.NeedTestAll reads "ActionPreset_Error_NeedTest". Renaming a property
    /// therefore never changes its key, and changing a key requires the same change in every
    /// resource file.
    /// </summary>
    public static class UIStrings
    {
        /// <summary>
        /// The base name is the class's full name, SmartSearch.Plugin.Common.Resources.UIStrings,
        /// searched in this class's own assembly, so the neutral and satellite resources must be
        /// embedded under that name. Moving the class to another namespace or assembly changes
        /// where every lookup searches. The manager is created once and shared by all reads.
        /// </summary>
        private static readonly ResourceManager s_rm = new ResourceManager(typeof(UIStrings).FullName, typeof(UIStrings).Assembly);

        /// <summary>
        /// 当前语言（自动跟随 Config Tool 工作区语言）
        /// </summary>
        private static CultureInfo Culture => Global.Workspace?.Culture ?? CultureInfo.CurrentUICulture;

        /// <summary>
        /// 按 key 取值，取不到时回退 key 本身
        /// </summary>
        private static string Get(string key)
        {
            // Culture is re-evaluated on every call: it is the workspace culture when
            // Global.Workspace and its Culture are both non-null, otherwise the thread's
            // CurrentUICulture, so a workspace language change reaches the next read without a
            // restart. GetString walks from that culture through its parents to the neutral
            // resources. When no level has the key it returns null and the key itself is shown,
            // e.g. a missing entry displays as "Common_Button_Test". That fallback contains no
            // placeholders, so string.Format on it returns it unchanged.
            return s_rm.GetString(key, Culture) ?? key;
        }

        /// <summary>
        /// 状态值本地化，未知值原样返回
        /// </summary>
        public static string LocalizeStatus(string value)
        {
            // Null and empty input come back unchanged, so a null status stays null for the caller
            // instead of becoming a lookup or an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Branches are tried top to bottom and the first equal value returns. Equality is
            // exact, so a value that differs from a StatusValue member only in case or surrounding
            // spaces is not translated and falls through to the end.
            if (value == StatusValue.NoAuth)
            {
                // Each key is "Status_" plus the matched member's name, a pattern every branch
                // below keeps. Supporting a new status needs a new branch here and an entry under
                // the matching key in each resource file; otherwise the raw value is displayed.
                return Get("Status_NoAuth");
            }
            // Offline, AuthFailed and Unreachable each have their own key, so a caller gets a
            // distinct message per value rather than one shared text.
            if (value == StatusValue.Offline)
            {
                return Get("Status_Offline");
            }
            if (value == StatusValue.AuthFailed)
            {
                return Get("Status_AuthFailed");
            }
            if (value == StatusValue.Unreachable)
            {
                return Get("Status_Unreachable");
            }
            // WaitRegister, Registering and Registered are three separate values with separate
            // keys, so each step can be worded on its own.
            if (value == StatusValue.WaitRegister)
            {
                return Get("Status_WaitRegister");
            }
            if (value == StatusValue.Registering)
            {
                return Get("Status_Registering");
            }
            if (value == StatusValue.Registered)
            {
                return Get("Status_Registered");
            }
            // ExecFail and ExecSuccess get distinct keys; the method does not infer success or
            // failure from the text, it only maps the exact value.
            if (value == StatusValue.ExecFail)
            {
                return Get("Status_ExecFail");
            }
            if (value == StatusValue.ExecSuccess)
            {
                return Get("Status_ExecSuccess");
            }
            // Every value is compared for full equality, so the order of these branches affects
            // only how many comparisons run, not which text is chosen, as long as no two members
            // hold the same string.
            if (value == StatusValue.ActionEmpty)
            {
                return Get("Status_ActionEmpty");
            }
            // CameraNotFound maps to Status_CameraNotFound; Common.Notify.NoCamSelected is a
            // different message under a different key, used when a selection is empty.
            if (value == StatusValue.CameraNotFound)
            {
                return Get("Status_CameraNotFound");
            }
            if (value == StatusValue.UnsupportedAction)
            {
                return Get("Status_UnsupportedAction");
            }
            // HttpFailed and ExpectedMismatch map to separate keys, and the returned text carries
            // no extra detail, so any detail has to be added by the caller around the translated
            // string.
            if (value == StatusValue.HttpFailed)
            {
                return Get("Status_HttpFailed");
            }
            if (value == StatusValue.ExpectedMismatch)
            {
                return Get("Status_ExpectedMismatch");
            }
            // Each of the audio-file values below maps to its own Status_ key, so a caller gets
            // the specific message rather than a shared one.
            if (value == StatusValue.AudioFileInvalid)
            {
                return Get("Status_AudioFileInvalid");
            }
            // This status key is separate from ActionMgr.Error.AudioFileNotFound, a form
            // validation message stored under another key, so the two can be worded differently.
            if (value == StatusValue.AudioFileNotFound)
            {
                return Get("Status_AudioFileNotFound");
            }
            // TtsEmpty has its own key, separate from the audio-file values above it.
            if (value == StatusValue.TtsEmpty)
            {
                return Get("Status_TtsEmpty");
            }
            if (value == StatusValue.AudioOutNotSupported)
            {
                return Get("Status_AudioOutNotSupported");
            }
            // New statuses can be inserted anywhere in this chain, because the first exact match
            // wins and the order otherwise does not matter.
            if (value == StatusValue.AudioInitFailed)
            {
                return Get("Status_AudioInitFailed");
            }
            // CheckingOnline, LatestVersion, CheckFailed and Available are mapped by this same
            // method, so callers need no separate localizer for them.
            if (value == StatusValue.CheckingOnline)
            {
                return Get("Status_CheckingOnline");
            }
            // Version-check values use Status_ keys here, while upgrade progress values go through
            // LocalizeProgress with Progress_ keys.
            if (value == StatusValue.LatestVersion)
            {
                return Get("Status_LatestVersion");
            }
            if (value == StatusValue.CheckFailed)
            {
                return Get("Status_CheckFailed");
            }
            // Available is the last known value; anything past this point has matched nothing.
            if (value == StatusValue.Available)
            {
                return Get("Status_Available");
            }
            // Any value without a branch above, including a non-empty string such as a single
            // space, is returned exactly as given. The UI then shows it untranslated rather than
            // throwing.
            return value;
        }

        /// <summary>
        /// 升级进度本地化，未知值原样返回
        /// </summary>
        public static string LocalizeProgress(string value)
        {
            // Null and empty input are handled as in LocalizeStatus: the input comes back
            // unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Only two progress values are translated, each by exact equality with a ProgressValue
            // member; the first match returns.
            if (value == ProgressValue.Init)
            {
                return Get("Progress_Init");
            }
            // With exact equality, the order between these two branches does not change the
            // result.
            if (value == ProgressValue.ReadyToUpgrade)
            {
                return Get("Progress_ReadyToUpgrade");
            }
            // Every other progress text passes through unchanged, whatever it contains.
            return value;
        }

        /// <summary>
        /// 语音性别本地化，未知值原样返回
        /// </summary>
        public static string LocalizeVoiceGender(string value)
        {
            // Null or empty gender returns unchanged, matching the other Localize* methods.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Gender values are compared with literal strings rather than shared constants, and
            // string == is ordinal and case-sensitive. "Male" becomes the Voice_Gender_Male text,
            // while "male" or "MALE" is returned as given.
            if (value == "Male")
            {
                return Get("Voice_Gender_Male");
            }
            // As with every literal check here, surrounding spaces prevent a match, so " Female"
            // is returned untranslated.
            if (value == "Female")
            {
                return Get("Voice_Gender_Female");
            }
            // Four gender literals are recognized in total: Male, Female, Neutral and NotSet.
            if (value == "Neutral")
            {
                return Get("Voice_Gender_Neutral");
            }
            // LocalizeVoiceAge also accepts the literal "NotSet" but maps it to Voice_Age_NotSet.
            // The two keys are separate, so the gender and age fields can use different
            // translations.
            if (value == "NotSet")
            {
                return Get("Voice_Gender_NotSet");
            }
            // Unrecognized gender values, including other casings, are returned verbatim.
            return value;
        }

        /// <summary>
        /// 语音年龄本地化，未知值原样返回
        /// </summary>
        public static string LocalizeVoiceAge(string value)
        {
            // Null or empty age returns unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Four age literals plus "NotSet" are recognized, each by exact ordinal match: "Adult"
            // yields the Voice_Age_Adult text, while "adult" is returned as "adult".
            if (value == "Child")
            {
                return Get("Voice_Age_Child");
            }
            if (value == "Teen")
            {
                return Get("Voice_Age_Teen");
            }
            if (value == "Adult")
            {
                return Get("Voice_Age_Adult");
            }
            if (value == "Senior")
            {
                return Get("Voice_Age_Senior");
            }
            // NotSet is checked after the four age literals, and here it always resolves to the
            // age key, never the gender one.
            if (value == "NotSet")
            {
                return Get("Voice_Age_NotSet");
            }
            // Any other age value is returned as given.
            return value;
        }


        #region 组件内容

        /// <summary>
        /// Both members are format templates. Whoever formats them must pass enough arguments for
        /// the highest placeholder in the translated text, or string.Format throws FormatException.
        /// This class is distinct from Privileges.SearchPage, which has its own keys.
        /// </summary>
        public static class SearchPage
        {
            /// <summary>
            /// The template comes from the resources on each read and nothing is cached, so storing
            /// the returned string in a field freezes it in the culture of that moment.
            /// </summary>
            public static string NameFormat => Get("SearchPage_NameFormat");

            /// <summary>
            /// DescriptionFormat is also a template; if its resource is missing, the key is
            /// returned and formatting it simply ignores the arguments.
            /// </summary>
            public static string DescriptionFormat => Get("SearchPage_DescriptionFormat");
        }

        /// <summary>
        /// 组件
        /// </summary>
        public static class TileWidget
        {
            /// <summary>
            /// GroupName is plain text and is read independently of the NameFormat template below
            /// it.
            /// </summary>
            public static string GroupName => Get("TileWidget_GroupName");

            /// <summary>
            /// This value is a template that the caller passes to string.Format with its arguments;
            /// a missing resource returns the key, which formats to itself.
            /// </summary>
            public static string NameFormat => Get("TileWidget_NameFormat");

            /// <summary>
            /// Tooltip pairs each action word with an -ing word (Show/Showing, Hide/Hiding,
            /// Refresh/Refreshing). Each is a separate key, so the -ing text is not derived from
            /// the base text and both must exist in every language.
            /// </summary>
            public static class Tooltip
            {
                public static string Show => Get("TileWidget_Tooltip_Show");

                public static string Hide => Get("TileWidget_Tooltip_Hide");

                public static string Refresh => Get("TileWidget_Tooltip_Refresh");

                public static string Showing => Get("TileWidget_Tooltip_Showing");

                public static string Hiding => Get("TileWidget_Tooltip_Hiding");

                public static string Refreshing => Get("TileWidget_Tooltip_Refreshing");
            }

            /// <summary>
            /// The Format suffix marks AuthRequiredFormat as the template in this group; the
            /// failure texts and AuthHint are returned as stored.
            /// </summary>
            public static class Message
            {
                /// <summary>
                /// ShowFailed, HideFailed and RefreshFailed mirror the three tooltip actions above,
                /// with one failure text per action.
                /// </summary>
                public static string ShowFailed => Get("TileWidget_Message_ShowFailed");

                public static string HideFailed => Get("TileWidget_Message_HideFailed");

                public static string RefreshFailed => Get("TileWidget_Message_RefreshFailed");

                public static string AuthHint => Get("TileWidget_Message_AuthHint");

                /// <summary>
                /// This template follows the same rule as every Format member: the arguments must
                /// cover its placeholders, and when the resource is missing the key comes back with
                /// no placeholders.
                /// </summary>
                public static string AuthRequiredFormat => Get("TileWidget_Message_AuthRequiredFormat");
            }
        }


        /// <summary>
        /// 规则动作
        /// </summary>
        public static class ContextualAction
        {
            /// <summary>
            /// 令牌参数化（{0}：Plugin.Name）
            /// </summary>
            public static string NameFormat => Get("ContextualAction_NameFormat");

        }
        #endregion

        #region 权限
        /// <summary>
        /// 插件角色权限：角色页表格、权限定义展示
        /// </summary>
        public static class Privileges
        {
            #region 插件权限定义
            /// <summary>
            /// Inside Privileges, the names Plugin and SearchPage resolve to these nested classes,
            /// so code within Privileges that means UIStrings.SearchPage must write the full path.
            /// </summary>
            public static class Plugin
            {
                /// <summary>
                /// 令牌参数化（{0}：Plugin.Ugid）
                /// </summary>
                public static string DetailsFormat => Get("Privileges_Plugin_DetailsFormat");

            }

            /// <summary>
            /// 智能搜索页
            /// </summary>
            public static class SearchPage
            {
                /// <summary>
                /// Reads Privileges_SearchPage_Description, which is unrelated to the keys of
                /// UIStrings.SearchPage. Callers outside need the full path
                /// UIStrings.Privileges.SearchPage.Description.
                /// </summary>
                public static string Description => Get("Privileges_SearchPage_Description");

                /// <summary>
                /// 令牌参数化（{0}：Guid）
                /// </summary>
                public static string DetailsFormat => Get("Privileges_SearchPage_DetailsFormat");
            }
            #endregion

            #region 角色页面  角色设置
            /// <summary>
            /// 角色设置
            /// </summary>
            public static class PluginConfig
            {
                /// <summary>
                /// Privileges.PluginConfig is separate from UIStrings.PluginConfig further down:
                /// this one holds the privilege description and details template, the other holds
                /// property page labels and options.
                /// </summary>
                public static string Description => Get("Privileges_PluginConfig_Description");

                /// <summary>
                /// 令牌参数化（{0}：Guid）
                /// </summary>
                public static string DetailsFormat => Get("Privileges_PluginConfig_DetailsFormat");
            }
            #endregion

            /// <summary>
            /// 摄像机Web
            /// </summary>
            public static class CameraWeb
            {
                /// <summary>
                /// Privileges.CameraWeb and ConfigPage.CameraWeb share a class name but use
                /// different key prefixes, so the privilege text and the page title can differ.
                /// </summary>
                public static string Description => Get("Privileges_CameraWeb_Description");

                /// <summary>
                /// Unlike the sibling DetailsFormat properties, Details has no Format suffix and is
                /// read as plain text without arguments.
                /// </summary>
                public static string Details => Get("Privileges_CameraWeb_Details");
            }
        }
        #endregion

        #region 配置页面
        /// <summary>
        /// 配置页面
        /// </summary>
        public static class ConfigPage
        {
            /// <summary>
            /// ConfigPage.RoleConfig holds only the page name; the role page's tabs, confirmations
            /// and result dialogs are in UIStrings.RoleConfig, a different class with the same
            /// simple name.
            /// </summary>
            public static class RoleConfig
            {
                /// <summary>
                /// Each read calls Get, so the page name follows the workspace language at the time
                /// it is read.
                /// </summary>
                public static string Name => Get("ConfigPage_RoleConfig_Name");
            }
            /// <summary>
            /// 摄像机Web
            /// </summary>
            public static class CameraWeb
            {
                /// <summary>
                /// Name is the page title; the nested Tooltip and Error classes use the same
                /// ConfigPage_CameraWeb_ prefix.
                /// </summary>
                public static string Name => Get("ConfigPage_CameraWeb_Name");
                /// <summary>
                /// 组件中悬浮提示
                /// </summary>
                public static class Tooltip
                {
                    /// <summary>
                    /// ShowNavi and HideNavi are two keys rather than one text that toggles, so the
                    /// caller picks the one that matches the current state.
                    /// </summary>
                    public static string ShowNavi => Get("ConfigPage_CameraWeb_Tooltip_ShowNavi");

                    public static string HideNavi => Get("ConfigPage_CameraWeb_Tooltip_HideNavi");
                }

                #region 提示性文字
                /// <summary>
                /// 提示性文字
                /// </summary>
                public static class Error
                {
                    /// <summary>
                    /// These are three independent plain-text messages. Nothing here chooses among
                    /// them, so the caller decides which one to show.
                    /// </summary>
                    public static string Offline => Get("ConfigPage_CameraWeb_Error_Offline");

                    /// <summary>
                    /// Status_Offline, used by LocalizeStatus, is a separate entry from these, so
                    /// the same condition can be worded differently on this page.
                    /// </summary>
                    public static string NotRegistered => Get("ConfigPage_CameraWeb_Error_NotRegistered");

                    public static string WebView2NotInstalled => Get("ConfigPage_CameraWeb_Error_WebView2NotInstalled");

                }
                #endregion

            }
        }
        #endregion

        #region 控件
        /// <summary>
        /// 控件
        /// </summary>
        public static class CustomActionEditor
        {
            #region 标签文字
            /// <summary>
            /// 标签文字
            /// </summary>
            public static class Label
            {
                public static string Camera => Get("CustomActionEditor_Label_Camera");

                /// <summary>
                /// Camera and PresetCamera are separate unformatted keys; the control that reads
                /// them decides which label to show.
                /// </summary>
                public static string PresetCamera => Get("CustomActionEditor_Label_PresetCamera");

            }
            #endregion

            /// <summary>
            /// 复选框
            /// </summary>
            public static class Checkbox
            {
                /// <summary>
                /// Checkbox.ApplySource and Tooltip.ApplySource share a member name but read
                /// different keys. The checkbox text is used as stored, while the tooltip is
                /// formatted with the manufacturer name.
                /// </summary>
                public static string ApplySource => Get("CustomActionEditor_Checkbox_ApplySource");
            }

            /// <summary>
            /// Tooltip exposes both the raw template and the formatted result, so a caller that
            /// needs a different argument can format ApplySourceFormat itself.
            /// </summary>
            public static class Tooltip
            {
                /// <summary>
                /// 令牌参数化
                /// 中文：{0} 同步至摄像机
                /// 英文：{0} to apply in camera
                /// {0}：厂商名称
                /// </summary>
                public static string ApplySourceFormat => Get("CustomActionEditor_Tooltip_ApplySourceFormat");

                /// <summary>
                /// Formatted fresh on every read from the current template and
                /// Global.ManufacturerName. With the English template and a name N, the result is
                /// "N to apply in camera"; a null name formats as empty, giving " to apply in
                /// camera". A template without {0}, such as the fallback key, drops the name. A
                /// template that uses {1} makes string.Format throw FormatException, because only
                /// one argument is supplied.
                /// </summary>
                public static string ApplySource => string.Format(ApplySourceFormat, Global.ManufacturerName);

            }
        }
        #endregion

        #region  通用
        /// <summary>
        /// 按钮
        /// </summary>
        public static class Common
        {
            #region Button（按钮）
            /// <summary>
            /// Button keeps idle and busy texts (Test/Testing, SynchronizeNow/Synchronizing) under
            /// separate keys, so a button that shows progress swaps the whole string. SelectFormat
            /// is the only template in the group.
            /// </summary>
            public static class Button
            {
                /// <summary>
                /// 选择
                /// </summary>
                public static string Select => Get("Common_Button_Select");

                /// <summary>
                /// 选择{0}
                /// </summary>
                public static string SelectFormat => Get("Common_Button_SelectFormat");

                /// <summary>
                /// 测试
                /// </summary>
                public static string Test => Get("Common_Button_Test");

                /// <summary>
                /// 测试中
                /// </summary>
                public static string Testing => Get("Common_Button_Testing");

                /// <summary>
                /// 立即同步
                /// </summary>
                public static string SynchronizeNow => Get("Common_Button_SynchronizeNow");

                /// <summary>
                /// 同步中
                /// </summary>
                public static string Synchronizing => Get("Common_Button_Synchronizing");
            }
            #endregion

            #region Tooltip（悬浮提示）
            /// <summary>
            /// Listen here and Common.Col.Listen read different keys, so the tooltip and the column
            /// header can be worded differently; the same holds for Tooltip.Delete and Col.Delete.
            /// </summary>
            public static class Tooltip
            {
                /// <summary>
                /// 新增
                /// </summary>
                public static string Add => Get("Common_Tooltip_Add");

                /// <summary>
                /// 删除
                /// </summary>
                public static string Delete => Get("Common_Tooltip_Delete");

                /// <summary>
                /// 复制
                /// </summary>
                public static string Duplicate => Get("Common_Tooltip_Duplicate");

                /// <summary>
                /// 移除
                /// </summary>
                public static string Remove => Get("Common_Tooltip_Remove");

                /// <summary>
                /// 更改为动作图标
                /// </summary>
                public static string ChangeIcon => Get("Common_Tooltip_ChangeIcon");

                /// <summary>
                /// 试听
                /// </summary>
                public static string Listen => Get("Common_Tooltip_Listen");
            }
            #endregion

            #region 标签文字
            /// <summary>
            /// 标签文字（编辑区表单）
            /// </summary>
            public static class Label
            {
                /// <summary>
                /// 名称
                /// </summary>
                public static string Name => Get("Common_Label_Name");

                /// <summary>
                /// 动作
                /// </summary>
                public static string Action => Get("Common_Label_Action");

                /// <summary>
                /// 图标名称
                /// </summary>
                public static string Icon => Get("Common_Label_Icon");

                /// <summary>
                /// 关联摄像机
                /// </summary>
                public static string LinkCameras => Get("Common_Label_LinkCameras");

                /// <summary>
                /// 同步至摄像机
                /// </summary>
                public static string SyncToCamera => Get("Common_Label_SyncToCamera");
            }
            #endregion

            #region 搜索框
            /// <summary>
            /// 搜索框
            /// </summary>
            public static class Search
            {
                /// <summary>
                /// 搜索摄像机
                /// </summary>
                public static string Placeholder => Get("Common_Search_Placeholder");

                /// <summary>
                /// 清除搜索文本
                /// </summary>
                public static string ClearTooltip => Get("Common_Search_ClearTooltip");

            }
            #endregion

            #region 表列
            /// <summary>
            /// 表列
            /// </summary>
            public static class Col
            {
                /// <summary>
                /// 摄像机
                /// </summary>
                public static string Camera => Get("Common_Col_Camera");

                /// <summary>
                /// 型号
                /// </summary>
                public static string Model => Get("Common_Col_Model");

                /// <summary>
                /// MAC地址
                /// </summary>
                public static string MacAddress => Get("Common_Col_MacAddress");

                /// <summary>
                /// 网络地址
                /// </summary>
                public static string NetworkAddress => Get("Common_Col_NetworkAddress");

                /// <summary>
                /// 所属服务器
                /// </summary>
                public static string Archiver => Get("Common_Col_Archiver");

                /// <summary>
                /// 状态
                /// </summary>
                public static string Status => Get("Common_Col_Status");

                /// <summary>
                /// 当前版本
                /// </summary>
                public static string CurrentVersion => Get("Common_Col_CurrentVersion");

                /// <summary>
                /// 线上检测状态
                /// </summary>
                public static string OnlineCheckStatus => Get("Common_Col_OnlineCheckStatus");

                /// <summary>
                /// 升级进度
                /// </summary>
                public static string UpgradeProgress => Get("Common_Col_UpgradeProgress");
                /// <summary>
                /// 序号
                /// </summary>
                public static string No => Get("Common_Col_No");

                /// <summary>
                /// 文件名称
                /// </summary>
                public static string FileName => Get("Common_Col_FileName");

                /// <summary>
                /// 试听
                /// </summary>
                public static string Listen => Get("Common_Col_Listen");

                /// <summary>
                /// 删除
                /// </summary>
                public static string Delete => Get("Common_Col_Delete");
            }
            #endregion

            #region 提示文字
            /// <summary>
            /// 提示文字
            /// </summary>
            public static class Hint
            {
                /// <summary>
                /// 已选中
                /// </summary>
                public static string SelectedFormat => Get("Common_Hint_SelectedFormat");
            }
            #endregion

            #region 通知
            /// <summary>
            /// 通知
            /// </summary>
            public static class Notify
            {
                /// <summary>
                /// 尚未选中摄像机
                /// </summary>
                public static string NoCamSelected => Get("Common_Notify_NoCamSelected");

            }
            #endregion

            /// <summary>
            /// The Save texts have no Format suffix and are read as plain strings on each access.
            /// </summary>
            public static class Save
            {
                /// <summary>
                /// 下载失败
                /// </summary>
                public static string DownloadFailed => Get("Common_Save_DownloadFailed");

                /// <summary>
                /// 保存文件
                /// </summary>
                public static string SaveFile => Get("Common_Save_SaveFile");

                /// <summary>
                /// 保存成功
                /// </summary>
                public static string SaveSuccess => Get("Common_Save_SaveSuccess");

                /// <summary>
                /// 打开文件夹
                /// </summary>
                public static string OpenFolder => Get("Common_Save_OpenFolder");
            }

            /// <summary>
            /// The keys here are Switch_Enable and Switch_Disable, without the Common_ prefix that
            /// the sibling classes use, so the resource entries must carry exactly those names.
            /// </summary>
            public static class Switch
            {
                /// <summary>
                /// 已启用
                /// </summary>
                public static string Enable => Get("Switch_Enable");

                /// <summary>
                /// 已禁用
                /// </summary>
                public static string Disable => Get("Switch_Disable");
            }

        }
        #endregion

        #region 消息弹窗
        /// <summary>
        /// 插件自绘 MessageBox 的内置按钮文字
        /// </summary>
        public static class MessageBox
        {
            /// <summary>
            /// Inside UIStrings the simple name MessageBox means this nested class. Code that can
            /// also see a framework MessageBox type has to qualify one of them, e.g.
            /// UIStrings.MessageBox.Button.OK.
            /// </summary>
            public static class Button
            {
                /// <summary>
                /// Each button text is fetched on access, so a message box built after a workspace
                /// language change shows the new language, while one built earlier keeps the texts
                /// it read.
                /// </summary>
                public static string Cancel => Get("MessageBox_Button_Cancel");
                /// <summary>
                /// Del reads its own key, separate from Common.Tooltip.Delete and
                /// Common.Col.Delete, so the dialog button can be worded differently from those.
                /// </summary>
                public static string No     => Get("MessageBox_Button_No");
                public static string Yes    => Get("MessageBox_Button_Yes");
                public static string OK     => Get("MessageBox_Button_OK");
                public static string Del    => Get("MessageBox_Button_Del");
            }
        }
        #endregion

        #region 角色页
        /// <summary>
        /// 插件角色页
        /// </summary>
        public static class RoleConfig
        {
            #region 编辑器主标签
            /// <summary>
            /// 编辑器主标签
            /// </summary>
            public static class Tab
            {
                /// <summary>
                /// 摄像机授权
                /// </summary>
                public static string CameraAuth => Get("RoleConfig_Tab_CameraAuth");

                /// <summary>
                /// 摄像机升级
                /// </summary>
                public static string CameraUpgrade => Get("RoleConfig_Tab_CameraUpgrade");

                /// <summary>
                /// 名单管理
                /// </summary>
                public static string LprWatchList => Get("RoleConfig_Tab_LprWatchList");

                /// <summary>
                /// 音频文件
                /// </summary>
                public static string AudioFiles => Get("RoleConfig_Tab_AudioFiles");

                /// <summary>
                /// 动作管理
                /// </summary> 
                public static string ActionMgr => Get("RoleConfig_Tab_ActionMgr");

                /// <summary>
                /// 自定义动作
                /// </summary>
                public static string CustomActions => Get("ActionMgr_Tab_CustomActions");

                /// <summary>
                /// 动作集
                /// </summary>
                public static string ActionPresets => Get("ActionMgr_Tab_ActionPresets");
                
                /// <summary>
                /// 插件属性
                /// </summary>
                public static string PluginProperties => Get("RoleConfig_Tab_PluginProperties");
                

            }
            #endregion

            #region 确认弹窗（保存配置 / 存在错误）
            /// <summary>
            /// 确认弹窗（保存配置 / 存在错误）
            /// </summary>
            public static class Confirm
            {
                /// <summary>
                /// 保存配置
                /// </summary>
                public static string SaveConfig => Get("RoleConfig_Confirm_SaveConfig");

                /// <summary>
                /// 存在错误
                /// </summary>
                public static string HasError => Get("RoleConfig_Confirm_HasError");

            }
            #endregion

            #region 测试结果弹窗（单摄像机 / 多摄像机）
            /// <summary>
            /// 测试结果弹窗（单摄像机 / 多摄像机）
            /// </summary>
            public static class Test
            {
                /// <summary>
                /// 测试结果
                /// </summary>
                public static string Result => Get("RoleConfig_Test_Result");

                /// <summary>
                /// 成功：{0}，失败：{1}
                /// </summary>
                public static string SuccessFormat => Get("RoleConfig_Test_SuccessFormat");

            }
            #endregion

            #region 同步结果弹窗
            /// <summary>
            /// 同步结果弹窗
            /// </summary>
            public static class Sync
            {
                /// <summary>
                /// 同步结果
                /// </summary>
                public static string Result => Get("RoleConfig_Sync_Result");

                /// <summary>
                /// 成功：{0}，失败：{1}
                /// </summary>
                public static string SuccessFormat => Get("RoleConfig_Sync_SuccessFormat");

            }
            #endregion
        }
        #endregion

        #region 摄像机授权
        /// <summary>
        /// 摄像机授权
        /// </summary>
        public static class CameraAuth
        {
            #region  提示
            /// <summary>
            /// 信息提示
            /// </summary>
            public static class Info
            {
                /// <summary>
                /// 授权凭据一致（user / password）
                /// </summary>
                public static string CredentialsFormat => Get("CameraAuth_Info_CredentialsFormat");
            }
            #endregion

            #region Lable
            /// <summary>
            /// The credential field labels are looked up in the current culture at the moment of
            /// access, like every member here.
            /// </summary>
            public static class Label
            {
                /// <summary>
                /// 用户名
                /// </summary>
                public static string UserName => Get("CameraAuth_Label_UserName");

                /// <summary>
                /// 密码
                /// </summary>
                public static string Password => Get("CameraAuth_Label_Password");
            }
            #endregion

            #region Button
            /// <summary>
            /// CameraAuth.Button is separate from Common.Button, and its texts use the CameraAuth_
            /// prefix.
            /// </summary>
            public static class Button
            {
                /// <summary>
                /// 设置密码
                /// </summary>
                public static string SetPassword => Get("CameraAuth_Button_SetPassword");
            }
            #endregion

            #region 通知
            /// <summary>
            /// 通知
            /// </summary>
            public static class Notify
            {
                /// <summary>
                /// 未输入授权
                /// </summary>
                public static string NoAuthInput => Get("CameraAuth_Notify_NoAuthInput");
            }
            #endregion
        }
        #endregion

        #region 摄像机升级
        /// <summary>
        /// 摄像机升级
        /// </summary>
        public static class CameraUpgrade
        {
            #region 提示
            /// <summary>
            /// 提示
            /// </summary>
            public static class Info
            {
                /// <summary>
                /// 信息提示
                /// </summary>
                public static string Hint => Get("CameraUpgrade_Info_Hint");
            }
            #endregion

            #region Button
            /// <summary>
            /// 按钮
            /// </summary>
            public static class Button
            {
                /// <summary>
                /// 检测版本
                /// </summary>
                public static string CheckVersion => Get("CameraUpgrade_Button_CheckVersion");

                /// <summary>
                /// 升级选中摄像机
                /// </summary>
                public static string UpgradeSelected => Get("CameraUpgrade_Button_UpgradeSelected");
            }
            #endregion
        }
        #endregion

        #region 音频文件
        /// <summary>
        /// 音频文件
        /// </summary>
        public static class AudioFile
        {
            #region Info（信息提示）
            /// <summary>
            /// 信息提示
            /// </summary>
            public static class Info
            {
                /// <summary>
                /// Hint is read as stored; its sibling NoteFormat takes the file limit as {0} and
                /// must go through string.Format with that number.
                /// </summary>
                public static string Hint => Get("AudioFile_Info_Hint");

                /// <summary>
                /// 最多加入{0} 个音频文件（不包含编辑文件）
                /// </summary>
                public static string NoteFormat => Get("AudioFile_Info_NoteFormat");
            }
            #endregion

            #region Dialog（弹窗）
            /// <summary>
            /// 弹窗（文件对话框）
            /// </summary>
            public static class Dialog
            {
                /// <summary>
                /// 文件过滤|*.wav
                /// </summary>
                public static string FileFilter => Get("AudioFile_Dialog_FileFilter");

                /// <summary>
                /// 请选择一个 .wav 文件
                /// </summary>
                public static string SelectTitle => Get("AudioFile_Dialog_SelectTitle");
            }
            #endregion

            #region Confirm（消息框）
            /// <summary>
            /// 消息框
            /// </summary>
            public static class Confirm
            {
                /// <summary>
                /// 添加音频文件
                /// </summary>
                public static string AddAudioFile => Get("AudioFile_Confirm_AddAudioFile");

                /// <summary>
                /// 读取失败：{0}
                /// </summary>
                public static string ReadFailedFormat => Get("AudioFile_Confirm_ReadFailedFormat");

                /// <summary>
                /// 文件名重复：{0}
                /// </summary>
                public static string DuplicateFormat => Get("AudioFile_Confirm_DuplicateFormat");

                /// <summary>
                /// 只能添加标准的 PCM WAV 文件
                /// </summary>
                public static string NotWavPcm => Get("AudioFile_Confirm_NotWavPcm");

                /// <summary>
                /// 删除音频文件
                /// </summary>
                public static string DelAudioFile => Get("AudioFile_Confirm_DelAudioFile");

                /// <summary>
                /// {0} 仍被动作引用，确定删除？
                /// </summary>
                public static string InUseByAction => Get("AudioFile_Confirm_InUseByAction");

                /// <summary>
                /// 确定删除音频文件{0}？
                /// </summary>
                public static string DeleteConfirm => Get("AudioFile_Confirm_DeleteConfirm");

                /// <summary>
                /// {0} 因被动作占用未删除
                /// </summary>
                public static string PartialDelete => Get("AudioFile_Confirm_PartialDelete");

                /// <summary>
                /// 收听音频文件
                /// </summary>
                public static string ListenAudioFile => Get("AudioFile_Confirm_ListenAudioFile");

                /// <summary>
                /// 音频文件没有数据
                /// </summary>
                public static string NoDataFormat => Get("AudioFile_Confirm_NoDataFormat");

                /// <summary>
                /// 无法播放音频文件：{0}
                /// </summary>
                public static string PlayFailedFormat => Get("AudioFile_Confirm_PlayFailedFormat");
            }
            #endregion
        }
        #endregion

        #region 动作管理
        /// <summary>
        /// 动作管理
        /// </summary>
        public static class ActionMgr
        {
            #region Banner
            /// <summary>
            /// Banner（提示横幅）
            /// </summary>
            public static class Banner
            {
                /// <summary>
                /// 仅现场实时界面布局后，动作集中"测试"，直接作用于摄像机；修改后点“同步至摄像机”使 规则_动作（Contextual Actions） 对应用户生效，以此实现 UGID 的同步
                /// </summary>
                public static string Top => Get("ActionMgr_Banner_Top");

                /// <summary>
                /// 含自定义动作、动作集的 Web触发 ；直接转发 Web触发，不修改摄像机
                /// </summary>
                public static string Edit => Get("ActionMgr_Banner_Edit");
            }
            #endregion

            #region Label（标签文字）
            /// <summary>
            /// 标签文字（编辑区表单）
            /// </summary>
            public static class Label
            {
                /// <summary>
                /// 描述
                /// </summary>
                public static string Description => Get("ActionMgr_Label_Description");

                /// <summary>
                /// 动作类型
                /// </summary>
                public static string ActionType => Get("ActionMgr_Label_ActionType");

                /// <summary>
                /// HTTP链接
                /// </summary>
                public static string HttpUrl => Get("ActionMgr_Label_HttpUrl");

                /// <summary>
                /// 请求体
                /// </summary>
                public static string RequestBody => Get("ActionMgr_Label_RequestBody");

                /// <summary>
                /// 类型
                /// </summary>
                public static string AudioType => Get("ActionMgr_Label_AudioType");

                /// <summary>
                /// 音频文件
                /// </summary>
                public static string AudioFile => Get("ActionMgr_Label_AudioFile");

                /// <summary>
                /// 文本
                /// </summary>
                public static string Text => Get("ActionMgr_Label_Text");
            }
            #endregion

            #region Type（动作类型选项）
            /// <summary>
            /// 动作类型选项
            /// </summary>
            public static class Type
            {
                /// <summary>
                /// 发送HTTP_POST 
                /// </summary>
                public static string HttpPost => Get("ActionMgr_Type_HttpPost");

                /// <summary>
                /// 发送HTTP_GET
                /// </summary>
                public static string HttpGet => Get("ActionMgr_Type_HttpGet");

                /// <summary>
                /// 音频播放
                /// </summary>
                public static string AudioBroadcast => Get("ActionMgr_Type_AudioBroadcast");
            }
            #endregion

            #region AudioType（音频类型选项）
            /// <summary>
            /// 音频类型选项
            /// </summary>
            public static class AudioType
            {
                /// <summary>
                /// 文件
                /// </summary>
                public static string File => Get("ActionMgr_AudioType_File");

                /// <summary>
                /// 文本
                /// </summary>
                public static string Tts => Get("ActionMgr_AudioType_Tts");
            }
            #endregion

            #region Hint（提示文字）
            /// <summary>
            /// 提示文字（占位符文本时约束输入）
            /// </summary>
            public static class Hint
            {
                /// <summary>
                /// 请填写摄像机提供的HTTP链接
                /// </summary>
                public static string BaseUrl => Get("ActionMgr_Hint_BaseUrl");

                /// <summary>
                /// 选择音频文件
                /// </summary>
                public static string AudioFile => Get("ActionMgr_Hint_AudioFile");

                /// <summary>
                /// 输入TTS文本
                /// </summary>
                public static string Tts => Get("ActionMgr_Hint_Tts");

                /// <summary>
                /// 请先在插件预设中选择一个动作预设；该动作集仅作调试， 不会触发 Web触发 操作
                /// </summary>
                public static string Builtin => Get("ActionMgr_Hint_Builtin");

                /// <summary>
                /// 选择或新建动作
                /// </summary>
                public static string Empty => Get("ActionMgr_Hint_Empty");

                /// <summary>
                /// 已选 {0} 个动作
                /// </summary>
                public static string MultiSelectFormat => Get("ActionMgr_Hint_MultiSelectFormat");
            }
            #endregion

            #region Button（按钮文字）
            /// <summary>
            /// 按钮文字
            /// </summary>
            public static class Button
            {
                /// <summary>
                /// SaveAsPreset and TestOnCameras are plain button texts under ActionMgr, separate
                /// from the Common.Button texts and their keys.
                /// </summary>
                public static string SaveAsPreset => Get("ActionMgr_Button_SaveAsPreset");

                /// <summary>
                /// Like every member, this text is read on access, so a dialog that keeps it in a
                /// field shows the language in effect when it was read.
                /// </summary>
                public static string TestOnCameras => Get("ActionMgr_Button_TestOnCameras");
            }
            #endregion

            #region 默认命名
            /// <summary>
            /// 默认命名（新建动作）
            /// </summary>
            public static class Name
            {
                /// <summary>
                /// 新动作{0}
                /// </summary>
                public static string DefaultFormat => Get("ActionMgr_Name_DefaultFormat");

            }
            #endregion

            #region Error
            /// <summary>
            /// Error（表单校验提示）
            /// </summary>
            public static class Error
            {
                /// <summary>
                /// 请输入动作名称
                /// </summary>
                public static string NameEmpty => Get("ActionMgr_Error_NameEmpty");

                /// <summary>
                /// 保存失败，已超出500字节
                /// </summary>
                public static string NameTooLongFormat => Get("ActionMgr_Error_NameTooLongFormat");

                /// <summary>
                /// NameDuplicate has no Format suffix and is read as plain text, while the
                /// neighbouring length errors are templates that need their arguments.
                /// </summary>
                public static string NameDuplicate => Get("ActionMgr_Error_NameDuplicate");

                /// <summary>
                /// 保存失败，已超出500字节
                /// </summary>
                public static string DescriptionTooLongFormat => Get("ActionMgr_Error_DescriptionTooLongFormat");

                /// <summary>
                /// 请输入HTTP链接
                /// </summary>
                public static string UrlRequired => Get("ActionMgr_Error_UrlRequired");

                /// <summary>
                /// 请输入请求体内容
                /// </summary>
                public static string BodyRequired => Get("ActionMgr_Error_BodyRequired");

                /// <summary>
                /// 请选择音频文件
                /// </summary>
                public static string AudioFileRequired => Get("ActionMgr_Error_AudioFileRequired");

                /// <summary>
                /// 选择的音频文件不存在
                /// </summary>
                public static string AudioFileNotFound => Get("ActionMgr_Error_AudioFileNotFound");

                /// <summary>
                /// 请输入TTS文本内容
                /// </summary>
                public static string TtsRequired => Get("ActionMgr_Error_TtsRequired");

                /// <summary>
                /// 输入的 TTS文本内容已超过500字节
                /// </summary>
                public static string TtsTooLongFormat => Get("ActionMgr_Error_TtsTooLongFormat");

                /// <summary>
                /// 尚未测试，请完成测试后重新保存
                /// </summary>
                public static string NotTested => Get("ActionMgr_Error_NotTested");

                /// <summary>
                /// 请完成测试后重新保存
                /// </summary>
                public static string NeedTestAny => Get("ActionMgr_Error_NeedTestAny");

                
            }
            #endregion

            #region Confirm（确认弹窗）
            /// <summary>
            /// 确认弹窗
            /// </summary>
            public static class Confirm
            {
                /// <summary>
                /// {0} 将从列表中移除
                /// </summary>
                public static string DeleteAction => Get("ActionMgr_Confirm_DeleteAction");

                /// <summary>
                /// {0} 仍被动作集引用，确定删除？
                /// </summary>
                public static string InUseByPreset => Get("ActionMgr_Confirm_InUseByPreset");

                /// <summary>
                /// {0} 个自定义动作仍被动作集引用，确定删除？
                /// </summary>
                public static string MultiInUse => Get("ActionMgr_Confirm_MultiInUse");

                /// <summary>
                /// {0} 个自定义动作被占用而未删除
                /// </summary>
                public static string PartialDelete => Get("ActionMgr_Confirm_PartialDelete");
            }
            #endregion
        }
        #endregion

        #region 动作集
        /// <summary>
        /// 动作集
        /// </summary>
        public static class ActionPreset
        {
            #region Banner
            /// <summary>
            /// Banner（提示横幅）
            /// </summary>
            public static class Banner
            {
                /// <summary>
                /// 仅现场实时界面布局后，动作集中”测试“，直接作用于摄像机；修改后点“同步至摄像机”使 规则_动作（Contextual Actions） 对应用户生效
                /// </summary>
                public static string Top => Get("ActionPreset_Banner_Top");

                /// <summary>
                /// 含自定义动作、动作集的 Web触发 ；直接转发 Web触发，不修改摄像机
                /// </summary>
                public static string Edit => Get("ActionPreset_Banner_Edit");
            }
            #endregion

            #region Hint（提示文字）
            /// <summary>
            /// 提示文字（占位符文本时约束输入）
            /// </summary>
            public static class Hint
            {
                /// <summary>
                /// 选择或新建动作集
                /// </summary>
                public static string Empty => Get("ActionPreset_Hint_Empty");

                /// <summary>
                /// 已选 {0} 个动作集
                /// </summary>
                public static string MultiSelectFormat => Get("ActionPreset_Hint_MultiSelectFormat");
            }
            #endregion

            #region 默认命名
            /// <summary>
            /// 默认命名（新建动作集 / 复制动作集）
            /// </summary>
            public static class Name
            {
                /// <summary>
                /// 新动作集{0}
                /// </summary>
                public static string DefaultFormat => Get("ActionPreset_Name_DefaultFormat");

                /// <summary>
                /// {0} 的副本
                /// </summary>
                public static string DuplicateSuffix => Get("ActionPreset_Name_DuplicateSuffix");
            }
            #endregion

            #region Error
            /// <summary>
            /// Error（表单校验提示）
            /// </summary>
            public static class Error
            {
                /// <summary>
                /// 请输入动作集名称
                /// </summary>
                public static string NameEmpty => Get("ActionPreset_Error_NameEmpty");

                /// <summary>
                /// 保存失败，已超出500字节
                /// </summary>
                public static string NameTooLongFormat => Get("ActionPreset_Error_NameTooLongFormat");

                /// <summary>
                /// Same shape as ActionMgr.Error.NameDuplicate but under a different key, so the
                /// action and preset messages can be worded separately.
                /// </summary>
                public static string NameDuplicate => Get("ActionPreset_Error_NameDuplicate");

                /// <summary>
                /// 请添加至少一个非空动作
                /// </summary>
                public static string ActionRequired => Get("ActionPreset_Error_ActionRequired");

                /// <summary>
                /// 选择的动作不存在
                /// </summary>
                public static string ActionNotFound => Get("ActionPreset_Error_ActionNotFound");

                /// <summary>
                /// 请关联摄像机
                /// </summary>
                public static string LinkCamerasRequired => Get("ActionPreset_Error_LinkCamerasRequired");

                /// <summary>
                /// 尚未测试，请完成测试后重新保存
                /// </summary>
                public static string NotTested => Get("ActionPreset_Error_NotTested");

                /// <summary>
                /// 请完成测试后重新保存
                /// </summary>
                public static string NeedTestAll => Get("ActionPreset_Error_NeedTest");

                
            }
            #endregion
        }
        #endregion

        #region 插件属性页
        /// <summary>
        /// 插件属性页
        /// </summary>
        public static class PluginConfig
        {
            #region 分组标题
            /// <summary>
            /// 分组标题
            /// </summary>
            public static class Header
            {
                /// <summary>
                /// ROI
                /// </summary>
                public static string Roi => Get("PluginConfig_Header_Roi");

                /// <summary>
                /// LPR
                /// </summary>
                public static string Lpr => Get("PluginConfig_Header_Lpr");

                /// <summary>
                /// 统一摄像机授权
                /// </summary>
                public static string UnifiedAuth => Get("PluginConfig_Header_UnifiedAuth");

                /// <summary>
                /// 语音合成
                /// </summary>
                public static string Voice => Get("PluginConfig_Header_Voice");
            }
            #endregion

            #region 标签文字
            /// <summary>
            /// 标签文字
            /// </summary>
            public static class Label
            {
                /// <summary>
                /// 在现场实时界面布局上快捷展示
                /// </summary>
                public static string TileShow => Get("PluginConfig_Label_TileShow");

                /// <summary>
                /// 刷新频率
                /// </summary>
                public static string RefreshFrequency => Get("PluginConfig_Label_RefreshFrequency");

                /// <summary>
                /// 启用
                /// </summary>
                public static string Enable => Get("PluginConfig_Label_Enable");

                /// <summary>
                /// HTTP端口
                /// </summary>
                public static string HttpPort => Get("PluginConfig_Label_HttpPort");

                /// <summary>
                /// 使用HTTPS
                /// </summary>
                public static string UseHttps => Get("PluginConfig_Label_UseHttps");

                /// <summary>
                /// 服务器地址
                /// </summary>
                public static string ServerAddress => Get("PluginConfig_Label_ServerAddress");

                /// <summary>
                /// 监听地址
                /// </summary>
                public static string ListenUrl => Get("PluginConfig_Label_ListenUrl");

                /// <summary>
                /// 默认配置
                /// </summary>
                public static string SetStatus => Get("PluginConfig_Label_SetStatus");

                /// <summary>
                /// 选择语音
                /// </summary>
                public static string ChooseVoice => Get("PluginConfig_Label_ChooseVoice");
            }
            #endregion

            #region 刷新频率选项
            /// <summary>
            /// 刷新频率选项
            /// </summary>
            public static class RefreshFrequency
            {
                /// <summary>
                /// 手动刷新
                /// </summary>
                public static string Manually => Get("PluginConfig_RefreshFrequency_Manually");

                /// <summary>
                /// 10分钟
                /// </summary>
                public static string _10min => Get("PluginConfig_RefreshFrequency_10min");

                /// <summary>
                /// 30分钟
                /// </summary>
                public static string _30min => Get("PluginConfig_RefreshFrequency_30min");

                /// <summary>
                /// 1小时
                /// </summary>
                public static string _1hour => Get("PluginConfig_RefreshFrequency_1hour");

                /// <summary>
                /// 24小时
                /// </summary>
                public static string _24hour => Get("PluginConfig_RefreshFrequency_24hour");
            }
            #endregion

            #region ROI
            /// <summary>
            /// ROI
            /// </summary>
            public static class Roi
            {
                /// <summary>
                /// 编辑智能搜索ROI
                /// </summary>
                public static string TileTooltip => Get("PluginConfig_Roi_TileTooltip");
            }
            #endregion

            #region LPR
            /// <summary>
            /// LPR
            /// </summary>
            public static class Lpr
            {
                /// <summary>
                /// 允许车牌识别引擎上报的监听地址
                /// </summary>
                public static string ListenUrlHint => Get("PluginConfig_Lpr_ListenUrlHint");

                /// <summary>
                /// 将名单管理中的名单同步到摄像机
                /// </summary>
                public static string SyncTooltip => Get("PluginConfig_Lpr_SyncTooltip");
            }
            #endregion

            #region 统一摄像机授权
            /// <summary>
            /// 统一摄像机授权
            /// </summary>
            public static class UnifiedAuth
            {
                /// <summary>
                /// 将统一摄像机授权中的授权同步到摄像机
                /// </summary>
                public static string SyncTooltip => Get("PluginConfig_UnifiedAuth_SyncTooltip");
            }
            #endregion

            #region 语音合成
            /// <summary>
            /// 语音合成
            /// </summary>
            public static class Voice
            {
                /// <summary>
                /// {0}：语音合成器数量；{1}：一台摄像机为...。 {2}：多个摄像机为...
                /// </summary>
                public static string FeatureFormat => Get("PluginConfig_Voice_FeatureFormat");

                /// <summary>
                /// 支持 Series 1080p 摄像机按“动作集”触发 Web 语音播报
                /// </summary>
                public static string InstallHint => Get("PluginConfig_Voice_InstallHint");
            }
            #endregion

        }
        #endregion
    }
}
