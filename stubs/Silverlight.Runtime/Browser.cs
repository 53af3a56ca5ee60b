// Stand-in for the browser's HTML bridge: page script runs in one Jint engine a page, on the UI thread.
// Not the real runtime.
using System;
using System.Linq;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;
using System.Windows.Threading;

namespace System.Windows.Browser
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptableTypeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ScriptableMemberAttribute : Attribute
    {
    }

    public static class HtmlPage
    {
        internal static Engine Engine;

        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static HtmlElement Plugin { get; } = new HtmlElement();

        internal static void Open(Uri documentUri)
        {
            Engine = new Engine();
            JsObject console = new JsObject(Engine);
            console.Set("log", new ClrFunction(Engine, "log", delegate(JsValue self, JsValue[] args)
            {
                Console.WriteLine(string.Join(" ", args.Select(arg => arg.ToString())));
                return JsValue.Undefined;
            }));
            Engine.SetValue("console", console);
            Engine.Execute("var window = this, document = {}, plugin = { Content: {} };");
            Document.DocumentUri = documentUri;
        }

        /// <summary>Makes instance reachable from page script as plugin.Content.scriptKey.</summary>
        public static void RegisterScriptableObject(string scriptKey, object instance)
        {
            Engine.Evaluate("plugin.Content").AsObject().Set(scriptKey, JsValue.FromObject(Engine, instance));
        }
    }

    public class HtmlWindow
    {
        /// <summary>Runs code in the page; an uncaught error goes to the console (standard error) and on to the caller.</summary>
        public object Eval(string code)
        {
            try
            {
                return HtmlPage.Engine.Evaluate(code).ToObject();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Uncaught error: " + e.Message);
                throw;
            }
        }
    }

    public class HtmlDocument
    {
        public Uri DocumentUri { get; internal set; }

        public void SetProperty(string name, object value)
        {
            HtmlPage.Engine.GetValue("document").AsObject().Set(name, JsValue.FromObject(HtmlPage.Engine, value));
        }
    }

    public class HtmlElement
    {
        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }
    }
}
