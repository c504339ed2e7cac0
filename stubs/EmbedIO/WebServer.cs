// Stand-in for EmbedIO (not served here): a small web server over System.Net.HttpListener that routes
// requests to Web API controllers by their [Route] attributes.
using System.Net;
using System.Reflection;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace EmbedIO
{
    /// <summary>
    /// This stub knows only Any, whereas EmbedIO's HttpVerbs also names Get, Post and the other
    /// HTTP methods, which its routes can require.
    /// </summary>
    public enum HttpVerbs
    {
        Any
    }

    public interface IHttpContext
    {
        HttpListenerRequest Request { get; }
        HttpListenerResponse Response { get; }
    }

    internal sealed class HttpContext(HttpListenerContext context) : IHttpContext
    {
        public HttpListenerRequest Request => context.Request;
        public HttpListenerResponse Response => context.Response;
    }

    public static class HttpContextExtensions
    {
        public static async Task<string> GetRequestBodyAsStringAsync(this IHttpContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            return await reader.ReadToEndAsync();
        }

        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, System.Text.Encoding encoding)
        {
            var bytes = encoding.GetBytes(content);
            context.Response.ContentType = $"{contentType}; charset={encoding.WebName}";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }
    }

    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly List<(string BaseRoute, WebApiModule Module)> modules = new();

        public WebServer(string urlPrefix)
        {
            listener.Prefixes.Add(urlPrefix.EndsWith('/') ? urlPrefix : urlPrefix + "/");
        }

        public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule();
            configure(module);
            modules.Add((baseRoute.TrimEnd('/'), module));
            return this;
        }

        /// <summary>Starts listening and serves each request on the thread pool until disposed.</summary>
        public void Start()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) when (!listener.IsListening) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private async Task Handle(HttpListenerContext context)
        {
            try
            {
                var path = context.Request.Url!.AbsolutePath;
                foreach (var (baseRoute, module) in modules)
                {
                    if (await module.TryHandle(new HttpContext(context), baseRoute, path))
                        return;
                }
                context.Response.StatusCode = 404;
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }
    }
}

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute(HttpVerbs verb, string route) : Attribute
    {
        public HttpVerbs Verb { get; } = verb;
        public string Route { get; } = route;
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; } = null!;
        public HttpListenerRequest Request => HttpContext.Request;
        public HttpListenerResponse Response => HttpContext.Response;
    }

    public class WebApiModule
    {
        private readonly List<(Type Type, Func<WebApiController> Factory)> controllers = new();

        public WebApiModule WithController<TController>(Func<TController> factory) where TController : WebApiController
        {
            controllers.Add((typeof(TController), factory));
            return this;
        }

        internal async Task<bool> TryHandle(IHttpContext context, string baseRoute, string path)
        {
            foreach (var (type, factory) in controllers)
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                    {
                        // Matching here is an exact, case-insensitive comparison of base route
                        // plus route with the path, and only Any routes can match. EmbedIO also
                        // parses route parameters such as {id}.
                        if (route.Verb != HttpVerbs.Any || !string.Equals(baseRoute + route.Route, path, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var controller = factory();
                        controller.HttpContext = context;
                        // The method is called with no arguments, whereas EmbedIO binds route
                        // parameters to the method's parameters.
                        if (method.Invoke(controller, null) is Task task)
                            await task;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
