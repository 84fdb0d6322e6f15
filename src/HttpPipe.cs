/*
 * Sends one HTTP request described by SimpleHttpRequest's properties and returns the outcome as an
 * HttpResponse. SendAsync builds a new client and handler for each call. It adds the caller's
 * cookie string, headers and defaults to the request, serializes Body to JSON for POST or PUT,
 * then reads the whole reply into a string before disposing everything. Timeouts and other errors
 * come back as an HttpResponse with IsSuccess false and ErrorMessage and Exception set. Callers
 * check IsSuccess instead of catching, and Deserialize maps Content to a type. DownloadProgress
 * holds byte counts and a percentage.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 简化的HTTP请求客户端
    /// 不处理 Cookie，由前端管理
    /// </summary>
    public class SimpleHttpRequest
    {
        /// <summary>
        /// 请求URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// HTTP方法
        /// </summary>
        public HttpMethod Method { get; set; } = HttpMethod.Get;

        /// <summary>
        /// 请求Cookie
        /// </summary>
        public string Cookies { get; set; }

        /// <summary>
        /// 请求头
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// 请求体
        /// </summary>
        public object Body { get; set; }

        /// <summary>
        /// 请求内容类型
        /// </summary>
        public string ContentType { get; set; } = "application/json;charset=UTF-8";

        /// <summary>
        /// 超时时间（秒）
        /// </summary>
        public int Timeout { get; set; } = 30;

        /// <summary>
        /// 异步发送请求
        /// </summary>
        public async Task<HttpResponse> SendAsync()
        {
            // Declared outside the try so the finally block can dispose whatever was created
            // before a failure.
            HttpResponseMessage response = null;
            HttpClient client = null;

            try
            {
                // With handler cookies off, the Cookie header built from the Cookies string goes
                // out as given, and cookies from responses are not kept between calls.
                var handler = new HttpClientHandler
                {
                    UseCookies = false, // 自己管理Cookie
                    AllowAutoRedirect = true,
                    UseDefaultCredentials = false
                };

                // Timeout is in seconds, so the default 30 gives a 30-second limit; zero or a
                // negative value is rejected by HttpClient and ends in the general catch below.
                client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(Timeout)
                };

                // 创建请求
                var request = new HttpRequestMessage(Method, Url);

                // 添加Cookie
                if (!string.IsNullOrEmpty(Cookies))
                {
                    // TryAddWithoutValidation stores the string unparsed, so a string such as
                    // "a=1; b=2" is sent as a single header.
                    request.Headers.TryAddWithoutValidation("Cookie", Cookies);
                }

                // 添加请求头
                request.Headers.TryAddWithoutValidation("Content-Type", ContentType);
                if (Headers != null)
                {
                    foreach (var header in Headers)
                    {
                        // Caller headers come after Cookie, and a name that is already present
                        // gets a further value added instead of being replaced.
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                // 设置默认请求头
                if (!request.Headers.Contains("User-Agent"))
                {
                    // Defaults are checked only after the caller's headers are in, so a User-Agent
                    // or Accept given in Headers takes precedence.
                    request.Headers.TryAddWithoutValidation("User-Agent", "AutoCAD-Plugin/1.0");
                }
                if (!request.Headers.Contains("Accept"))
                {
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                }

                // 添加请求体（只有POST/PUT方法才添加）
                if (Body != null)
                {
                    // For GET, DELETE or any other method, Body is ignored even when it is set.
                    if (Method == HttpMethod.Post || Method == HttpMethod.Put)
                    {
                        // Body is always serialized, so a string Body such as abc is sent as the
                        // quoted JSON string "abc".
                        string jsonBody = JsonConvert.SerializeObject(Body);
                        // The body is JSON in UTF-8; its Content-Type header is the ContentType
                        // property, which the request headers above do not take.
                        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                        // Parse replaces the plain application/json type set just above with
                        // ContentType, charset included; a malformed ContentType throws
                        // FormatException, which the general catch turns into a failed response.
                        request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(ContentType);
                    }
                }

                // 发送请求
                response = await client.SendAsync(request);

                // 读取响应
                string content = await response.Content.ReadAsStringAsync();

                // 返回响应对象
                return new HttpResponse
                {
                    StatusCode = response.StatusCode,
                    IsSuccess = response.IsSuccessStatusCode,
                    Content = content
                };
            }
            catch (TaskCanceledException ex)
            {
                // A timeout surfaces as TaskCanceledException; StatusCode is not set here, so it
                // stays at 0.
                return new HttpResponse
                {
                    IsSuccess = false,
                    ErrorMessage = "请求超时",
                    Exception = ex
                };
            }
            catch (HttpRequestException ex)
            {
                // Covers transport failures such as an unreachable host, where no status code was
                // received.
                return new HttpResponse
                {
                    IsSuccess = false,
                    ErrorMessage = "HTTP请求错误: " + ex.Message,
                    Exception = ex
                };
            }
            catch (Exception ex)
            {
                return new HttpResponse
                {
                    IsSuccess = false,
                    ErrorMessage = "请求异常: " + ex.Message,
                    Exception = ex
                };
            }
            finally
            {
                // Content was already read into a string, so disposing the response and the client
                // (which also disposes the handler it was built with) leaves the returned object
                // self-contained.
                response?.Dispose();
                client?.Dispose();
            }
        }
    }

    /// <summary>
    /// HTTP响应结果
    /// </summary>
    public class HttpResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// HTTP状态码
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// 响应内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 异常
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// 反序列化为指定类型
        /// </summary>
        public T Deserialize<T>()
        {
            try
            {
                // Any failure, including a null Content from a failed request, yields default(T):
                // null for reference types, 0 or false for value types, so the caller cannot tell
                // this apart from a body that is literally null.
                return JsonConvert.DeserializeObject<T>(Content);
            }
            catch
            {
                // 返回类型的默认值
                return default(T);
            }
        }
    }

    /// <summary>
    /// 下载进度
    /// </summary>
    public class DownloadProgress
    {
        /// <summary>
        /// 已下载字节数
        /// </summary>
        public long BytesReceived { get; set; }

        /// <summary>
        /// 总字节数
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// 下载百分比
        /// </summary>
        public double Percentage { get; set; }
    }
}
