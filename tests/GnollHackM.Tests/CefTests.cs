/*
 * These tests run the program's CEF layer against the CefGlue types shown, where CefRuntime.Load
 * always throws. They cover the engine choice and web view handler registration, a failing runtime
 * start and the renderer child's exit, the page bridge, eval replies, per-process command lines,
 * and key and flag translation. The handler overrides are protected, so the Call helper reaches
 * them by reflection. Frames built by hand, with delegates that record outgoing messages, take the
 * place of the browser process.
 */
using System.Reflection;
using Avalonia.Input;
using Microsoft.Maui.Hosting;
using Xilium.CefGlue;
using Xunit;

namespace GnollHackM.Tests
{
    public class CefTests
    {
        /// <summary>
        /// The method is found on the runtime type with Instance | NonPublic, which reaches the
        /// protected overrides. MethodInfo.Invoke needs arguments that match in count and type, and
        /// it wraps any exception thrown inside in a TargetInvocationException.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            return info.Invoke(target, args);
        }

        [Fact]
        public void EngineChoosesNativeWebViewWithoutLibcefAndRegistersItsHandler()
        {
            // The test output folder holds no libcef.so, so Decide returns false. It also stores
            // its result and reason in UseCef and DecisionReason, which are read back below.
            Assert.False(GHCefEngine.Decide(AppContext.BaseDirectory, out string reason));
            Assert.Contains("libcef.so not found in " + AppContext.BaseDirectory, reason);
            Assert.False(GHCefEngine.UseCef);
            Assert.Equal(reason, GHCefEngine.DecisionReason);

            // An empty file named libcef.so makes Decide return true, so Decide checks that the
            // file is present, not what it contains.
            string directory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(directory, "libcef.so"), Array.Empty<byte>());
            Assert.True(GHCefEngine.Decide(directory, out reason));
            Assert.StartsWith("GHCefEngine: CEF", reason);
            Directory.Delete(directory, true);

            MauiAppBuilder builder = MauiApp.CreateBuilder();
            builder.ConfigureMauiHandlers(handlers => GHCefEngine.AddWebViewHandler(handlers));
            IMauiHandlersFactory factory = builder.Build().Services.GetRequiredService<IMauiHandlersFactory>();
            Assert.Equal(typeof(Avalonia.Controls.Maui.Handlers.WebViewHandler), factory.GetHandlerType(typeof(Microsoft.Maui.Controls.WebView)));
        }

        [Fact]
        public void CefInitialisationAndTheRendererChildFailCleanly()
        {
            // Initialization fails because CefRuntime.Load always throws. After that, HasFailed is
            // set, a second call returns false again, and both IfInitialized calls must return
            // without throwing.
            Assert.False(GHCefRuntime.EnsureInitialized());
            Assert.True(GHCefRuntime.HasFailed);
            Assert.False(GHCefRuntime.IsInitialized);
            Assert.False(GHCefRuntime.EnsureInitialized());
            GHCefRuntime.CloseAllBrowsersIfInitialized();
            GHCefRuntime.ShutdownIfInitialized();

            // Standard error is swapped for a StringWriter to capture the child's message. It is
            // restored in finally so later tests get the real stream even if Run throws.
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            int code;
            try
            {
                code = GHCefSubprocess.Run(new[] { "--type=renderer" });
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Equal(1, code);
            Assert.Contains("no --gnollhack-parent-pid", captured.ToString());
        }

        [Fact]
        public void RendererBridgeSendsPageMessagesToTheBrowser()
        {
            // The handler gets a null browser, so OnContextCreated must work from the frame and
            // its context alone. The frame's delegate records each message instead of sending it.
            List<(CefProcessId Target, CefProcessMessage Message)> sent = new List<(CefProcessId, CefProcessMessage)>();
            CefFrame frame = new CefFrame("https://example.invalid/page", true, (target, message) => sent.Add((target, message)));
            GHCefRenderProcessHandler handler = new GHCefRenderProcessHandler();
            Call(handler, "OnContextCreated", null, frame, frame.V8Context);

            CefV8Context context = frame.V8Context;
            CefV8Value onWebMessage = context.GetGlobal().GetValue("GnollHackBridge").GetValue("onWebMessage");
            Assert.True(context.Enter());
            onWebMessage.ExecuteFunction(null, new[] { CefV8Value.CreateString("hello") });
            // With no argument the function reports an error. ExecuteFunction then returns null
            // and keeps the error text on the function, where it is read below.
            Assert.Null(onWebMessage.ExecuteFunction(null, Array.Empty<CefV8Value>()));
            context.Exit();

            Assert.Equal("GnollHackBridge.onWebMessage takes one argument", onWebMessage.GetException().Message);
            // Only the first call sent a message. Its arguments are the page text at index 0 and
            // the frame's URL at index 1.
            var (target, message) = Assert.Single(sent);
            Assert.Equal(CefProcessId.Browser, target);
            Assert.Equal("gnollhack_bridge", message.Name);
            Assert.Equal("hello", message.Arguments.GetString(0));
            Assert.Equal("https://example.invalid/page", message.Arguments.GetString(1));

            // A frame that is not the main frame gets no bridge, and GetValue on the missing key
            // yields undefined.
            CefFrame child = new CefFrame("https://example.invalid/child", false, null);
            Call(handler, "OnContextCreated", null, child, child.V8Context);
            Assert.True(child.V8Context.GetGlobal().GetValue("GnollHackBridge").IsUndefined);
        }

        [Fact]
        public void RendererAnswersAnEvalRequestWithItsIdAndOutcome()
        {
            List<(CefProcessId Target, CefProcessMessage Message)> sent = new List<(CefProcessId, CefProcessMessage)>();
            CefFrame frame = new CefFrame("https://example.invalid/", true, (target, message) => sent.Add((target, message)));
            GHCefRenderProcessHandler handler = new GHCefRenderProcessHandler();
            CefProcessMessage request = CefProcessMessage.Create("gnollhack_eval");
            request.Arguments.SetInt(0, 42);
            request.Arguments.SetString(1, "document.title");

            // The eval request is handled and returns true. The message named other returns false
            // and sends nothing, so exactly one reply is recorded.
            Assert.True((bool)Call(handler, "OnProcessMessageReceived", null, frame, CefProcessId.Browser, request));
            Assert.False((bool)Call(handler, "OnProcessMessageReceived", null, frame, CefProcessId.Browser, CefProcessMessage.Create("other")));

            var (target, reply) = Assert.Single(sent);
            Assert.Equal(CefProcessId.Browser, target);
            Assert.Equal("gnollhack_eval_result", reply.Name);
            // The reply holds the id 42, then a success flag that is false because
            // CefV8Context.TryEval here always fails, then a third value this test does not
            // inspect.
            Assert.Equal(3, reply.Arguments.Count);
            Assert.Equal(42, reply.Arguments.GetInt(0));
            Assert.False(reply.Arguments.GetBool(1));
        }

        [Fact]
        public void BrowserProcessGivesChildrenItsPidAndItsOwnSwitchesOnlyToItself()
        {
            // A child's command line gets exactly one switch. With a process id of 4242, the argv
            // would be --<ParentPidSwitch>=4242.
            CefCommandLine child = CefCommandLine.Create();
            Call(new GHCefBrowserProcessHandler(), "OnBeforeChildProcessLaunch", child);
            Assert.Equal(new[] { "--" + GHCefSubprocess.ParentPidSwitch + "=" + Environment.ProcessId }, child.GetArgv());

            CefCommandLine browser = CefCommandLine.Create();
            CefCommandLine renderer = CefCommandLine.Create();
            GHCefApp app = new GHCefApp(true);
            // CEF passes an empty process type for the browser process. Only that call adds the
            // GPU and ozone switches, and the renderer's line stays empty.
            Call(app, "OnBeforeCommandLineProcessing", "", browser);
            Call(app, "OnBeforeCommandLineProcessing", "renderer", renderer);
            Assert.Contains("--disable-gpu", browser.GetArgv());
            Assert.Contains("--ozone-platform=x11", browser.GetArgv());
            Assert.Empty(renderer.GetArgv());
        }

        [Fact]
        public void InputTranslatesKeysAndFlags()
        {
            // These are Windows virtual-key codes, where letters and digits take their ASCII
            // capitals: A is 65 and 9 is 57. Key.System maps to 18, the Alt key's code.
            Assert.Equal(65, GHCefInput.WindowsKeyCode(Key.A));
            Assert.Equal(57, GHCefInput.WindowsKeyCode(Key.D9));
            Assert.Equal(105, GHCefInput.WindowsKeyCode(Key.NumPad9));
            Assert.Equal(135, GHCefInput.WindowsKeyCode(Key.F24));
            Assert.Equal(18, GHCefInput.WindowsKeyCode(Key.System));
            Assert.Equal(192, GHCefInput.WindowsKeyCode(Key.OemTilde));
            Assert.Equal(0, GHCefInput.WindowsKeyCode(Key.None));

            // X11 key codes are evdev scan codes plus 8: Escape is 1 + 8 = 9, A is 30 + 8 = 38,
            // and Digit0 is 11 + 8 = 19.
            Assert.Equal(9, GHCefInput.X11KeyCode(PhysicalKey.Escape));
            Assert.Equal(38, GHCefInput.X11KeyCode(PhysicalKey.A));
            Assert.Equal(19, GHCefInput.X11KeyCode(PhysicalKey.Digit0));
            Assert.Equal(0, GHCefInput.X11KeyCode(PhysicalKey.None));

            Assert.Equal(CefEventFlags.IsRight, GHCefInput.KeyLocationFlags(PhysicalKey.ShiftRight));
            Assert.Equal(CefEventFlags.IsLeft, GHCefInput.KeyLocationFlags(PhysicalKey.ControlLeft));
            Assert.Equal(CefEventFlags.IsKeyPad, GHCefInput.KeyLocationFlags(PhysicalKey.NumPadEnter));
            Assert.Equal(CefEventFlags.None, GHCefInput.KeyLocationFlags(PhysicalKey.Enter));

            // Meta maps to CommandDown. Both held buttons come from the raw modifiers, even though
            // the update kind names only the right press.
            PointerPointProperties pointer = new PointerPointProperties(RawInputModifiers.LeftMouseButton | RawInputModifiers.RightMouseButton, PointerUpdateKind.RightButtonPressed);
            Assert.Equal(CefEventFlags.ShiftDown | CefEventFlags.CommandDown | CefEventFlags.LeftMouseButton | CefEventFlags.RightMouseButton,
                GHCefInput.Modifiers(KeyModifiers.Shift | KeyModifiers.Meta, pointer));
            Assert.Equal(CefEventFlags.ControlDown | CefEventFlags.AltDown, GHCefInput.Modifiers(KeyModifiers.Control | KeyModifiers.Alt));
        }
    }
}
