/*
 * Runs HTTP requests against a device and returns the response body as a string. ExecWebCall joins
 * the address and path, writes either a multipart file or a string body for POST or PUT, then
 * reads the response. Each of these stages is raced against a Task.Delay of the request timeout,
 * and the request is aborted if the delay finishes first. A call resolves to the body text,
 * StatusValue.AuthFailed on HTTP 401, StatusValue.Unreachable on a timeout, or null on a bad URI
 * or any other failure. SafeWebGetJson and ExecWebApi wrap it, and the static predicates classify
 * the strings it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Genetec.Sdk.Diagnostics.Logging.Core;

namespace SmartSearch.Plugin.Common
{
    public class Web
    {
        /// <summary>
        /// Timeout values in milliseconds.
        /// </summary>
        public const int UpgradeTimeout = 30000;
        public const int ApiTimeout = 10000;
        public const int ProcessTimeout = 5000;

        public static async Task<string> SafeWebGetJson(string address, string username, string password, string cgiAction, int timeoutMs = ApiTimeout, bool admin = false)
        {
            try
            {
                // cgiAction is appended without URL escaping, so it must already be a valid query
                // value. admin selects admin.cgi instead of operator.cgi.
                string url = admin
                    ? "/cgi-bin/admin/admin.cgi?action=" + cgiAction + "&format=json"
                    : "/cgi-bin/operator/operator.cgi?action=" + cgiAction + "&format=json";
                // The result can also be one of the StatusValue markers, so callers still need
                // IsInvalidBody.
                return await Web.ExecWebCall(new WebCall { Address = address, Username = username, Password = password, Method = "GET", Url = url, ContentType = "application/json", Timeout = timeoutMs });
            }
            catch (Exception ex)
            {
                // Any exception thrown while building or awaiting the call is logged and turned
                // into null.
                _logger.TraceError(ex, $"SafeWebGetJson Request {address} action {cgiAction} error: {ex.Message}");
            }
            return null;
        }

        // 判断执行WEB API是否请求成功
        public static async Task<bool> ExecWebApi(WebCall call)
        {
            // Success needs a non-empty body that is not a status marker. When Expected is set,
            // the body must also contain it as a case-sensitive substring; a blank Expected
            // accepts any real body.
            string body = await ExecWebCall(call);
            if (string.IsNullOrEmpty(body)) return false;
            if (body == StatusValue.AuthFailed ||body    == StatusValue.Unreachable) return false; // 认证失败 设备不可达
            return string.IsNullOrWhiteSpace(call.Expected) || body.Contains(call.Expected);
        }

        /// <summary>
        /// Plain string equality, so a device body that happened to equal a marker text would be
        /// classed the same way.
        /// </summary>
        public static bool IsAuthFailedOrUnreachable(string body) //认证失败 设备不可达
        {
            return body == StatusValue.AuthFailed || body == StatusValue.Unreachable;
        }

        public static bool IsInvalidBody(string body)
        {
            return string.IsNullOrEmpty(body) || IsAuthFailedOrUnreachable(body);
        }

        private static readonly Logger _logger = Logger.CreateClassLogger(typeof(Web));
        
        public static async Task<string> ExecWebCall(WebCall call)
        {
            // Plain concatenation: Address must carry the scheme and host and Url the path, or
            // TryCreate rejects the result.
            string requestUrl = call.Address + call.Url;
            try
            {
                // URI 格式验证
                if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out Uri validatedUri))
                {
                    GlobalLogger.Info(_logger, $"ExecWebCall Invalid URI format: {requestUrl}");
                    return null;
                }

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(validatedUri);
                webReq.Credentials = new NetworkCredential(call.Username, call.Password);
                // ===== 核心防护：不复用连接 → 无连接池锁 → 绝对不卡死 =====
                webReq.KeepAlive = false; // 生产环境必须false
                // 设置 timeout 兜底
                webReq.Timeout = (call.Timeout > 0 ? call.Timeout : 2000);
                //设置 POST 请求头uoload文件
                if (call.Method == "POST" || call.Method == "PUT")
                {
                    // Only POST and PUT set Method; any other value leaves HttpWebRequest on its
                    // default GET.
                    webReq.Method = call.Method;
                    // A file upload takes precedence: Body is ignored whenever FileContent and
                    // FileFieldName are both set.
                    if (call.FileContent != null && !string.IsNullOrEmpty(call.FileFieldName))
                    {
                        // 带超时保护的文件upload上传
                        // 创建上传任务
                        var uploadTask = Task.Run(async () =>
                        {
                            try
                            {
                                // The boundary comes from the current tick count in hex, so it
                                // changes per request.
                                string boundary = "----WebKitFormBoundary" + DateTime.Now.Ticks.ToString("x");
                                // ContentType has to be set before GetRequestStreamAsync is
                                // called, since headers are fixed once the stream is opened.
                                webReq.ContentType = $"multipart/form-data; boundary={boundary}";

                                using (var requestStream = await webReq.GetRequestStreamAsync())
                                using (var writer = new System.IO.StreamWriter(requestStream, new UTF8Encoding(false)))
                                {
                                    writer.Write($"--{boundary}\r\n");
                                    writer.Write($"Content-Disposition: form-data; name=\"{call.FileFieldName}\"; filename=\"{call.FileName ?? "file.txt"}\"\r\n");
                                    writer.Write($"Content-Type: application/octet-stream\r\n\r\n");
                                    // The writer is flushed before the raw bytes go straight to
                                    // requestStream, and again after the closing boundary, so the
                                    // text and file bytes reach the stream in order.
                                    writer.Flush();

                                    await requestStream.WriteAsync(call.FileContent, 0, call.FileContent.Length);

                                    writer.Write($"\r\n--{boundary}--\r\n");
                                    writer.Flush();
                                }

                                return true;
                            }
                            catch (Exception ex)
                            {
                                GlobalLogger.Info(_logger, $"ExecWebCall {validatedUri} file upload error: {ex.Message}");
                                return false;
                            }
                        });

                        // 创建超时任务
                        var timeoutTask = Task.Delay(webReq.Timeout);

                        // 等待任一任务完成
                        var completedTask = await Task.WhenAny(uploadTask, timeoutTask);

                        // 判断是否超时
                        if (completedTask == timeoutTask)
                        {
                            // On timeout the request is aborted, which ends the upload task; its
                            // result is discarded.
                            GlobalLogger.Info(_logger, $"ExecWebCall Timeout for file upload {validatedUri}");
                            webReq.Abort();
                            return StatusValue.Unreachable;
                        }

                        // 获取上传结果
                        if (!await uploadTask)
                        {
                            // A failed write returns null, not Unreachable, so it can be told
                            // apart from a timeout.
                            return null;
                        }
                    }
                    else if (!string.IsNullOrEmpty(call.Body))
                    {
                        var reqWriteTask = Task.Run(async () =>
                        {
                            try
                            {
                                // 默认 JSON
                                if (string.IsNullOrEmpty(call.ContentType))
                                    webReq.ContentType = "application/json; charset=utf-8";
                                else
                                    webReq.ContentType = call.ContentType;

                                // ContentLength is the UTF-8 byte count, not the character count:
                                // "é" is one character but two bytes.
                                byte[] bodyBytes = Encoding.UTF8.GetBytes(call.Body);
                                // ✅ 固定长度 = ContentLength
                                webReq.ContentLength = bodyBytes.Length;

                                using (var requestStream = await webReq.GetRequestStreamAsync())
                                {
                                    await requestStream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
                                }
                                return true;
                            }
                            catch (Exception ex)
                            {
                                GlobalLogger.Info(_logger, $"ExecWebCall {validatedUri} post error: {ex.Message}");
                                return false;
                            }
                        });

                        var timeoutTask = Task.Delay(webReq.Timeout);
                        if (await Task.WhenAny(reqWriteTask, timeoutTask) == timeoutTask)
                        {
                            GlobalLogger.Info(_logger, $"ExecWebCall {validatedUri} timeout for post");
                            webReq.Abort();
                            return StatusValue.Unreachable;
                        }
                        // 请求写入失败直接返回
                        if (!await reqWriteTask)
                        {
                            return null;
                        }
                    }
                }

                // For GET, or for a POST or PUT with neither file nor body, nothing is written and
                // the call goes straight to this stage.
                var respTask = Task.Run(async () =>
                {
                    try
                    {
                        using (WebResponse wResp = await webReq.GetResponseAsync())
                        using (Stream respStream = wResp.GetResponseStream())
                        using (StreamReader reader = new StreamReader(respStream))
                        {
                            return reader.ReadToEnd();
                        }
                    } // 认证失败
                    catch (WebException we) when (we.Response is HttpWebResponse resp && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        GlobalLogger.Info(_logger, $"ExecWebCall 401 Unauthorized: {validatedUri}");
                        return StatusValue.AuthFailed;
                    }
                    catch (Exception ex)
                    {
                        GlobalLogger.Info(_logger, $"ExecWebCall {validatedUri} response error: {ex.Message}");
                        return null;
                    }
                });

                // A fresh delay starts here, so the response gets its full timeout regardless of
                // how long the write took.
                var timeoutResp = Task.Delay(webReq.Timeout);
                if (await Task.WhenAny(respTask, timeoutResp) == timeoutResp)
                {
                    GlobalLogger.Info(_logger, $"ExecWebCall {validatedUri} timeout for response");
                    // The async calls ignore Timeout, so the request is aborted to close the
                    // connection and end the response task.
                    webReq.Abort();
                    return StatusValue.Unreachable;
                }
                string result = await respTask;
                // Only bodies under 200 characters are logged, keeping large responses out of the
                // log.
                if (result != null && result.Length < 200)
                    GlobalLogger.Info(_logger, "ExecWebCall "+ result);
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions outside the inner tasks, such as from WebRequest.Create, are logged
                // only when LogErr is set; the result is null either way.
                if (call.LogErr)
                    GlobalLogger.Info(_logger, "ExecWebCall "+ requestUrl + " request error: "+ ex.Message);
            }

            return null;
        }
    }
}
