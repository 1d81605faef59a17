using System;
using Xilium.CefGlue;

namespace GnollHackM
{
    /// <summary>
    /// Defines the GnollHackBridge JavaScript object in the main frame of every page, through
    /// which the page sends a message to the browser process with
    /// GnollHackBridge.onWebMessage(text), and runs scripts the browser process sends.
    /// </summary>
    internal sealed class GHCefRenderProcessHandler : CefRenderProcessHandler
    {
        /// <summary>
        /// The process message that carries a bridge message from the renderer process to the
        /// browser process: the raw message text and the frame URL.
        /// </summary>
        public const string BridgeMessageName = "gnollhack_bridge";

        /// <summary>
        /// The process message that carries a script for the renderer process to run. Two
        /// arguments, a request id and the script text. The reply comes back as an
        /// EvalResultMessageName.
        /// </summary>
        public const string EvalMessageName = "gnollhack_eval";

        /// <summary>
        /// The process message that carries the outcome of an EvalMessageName back to the
        /// browser process: the request id, whether it succeeded, and either the JSON of the
        /// value or the error text.
        /// </summary>
        public const string EvalResultMessageName = "gnollhack_eval_result";

        // One handler instance serves every V8 context this process ever creates, so the object
        // that calls back can be shared rather than rebuilt per page load.
        private static GHCefBridgeV8Handler _bridgeHandler;

        /// <summary>
        /// This runs in the renderer process every time a V8 context is created, which happens once
        /// per page load. It therefore has to redefine the bridge each time.
        /// </summary>
        protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            try
            {
                // The tracker releases the CEF objects made inside this block when it ends.
                // Without it, every page load would leave native references behind.
                using (CefObjectTracker.StartTracking())
                {
                    // Only the main frame gets the bridge.
                    if (frame == null || context == null || !frame.IsMain)
                        return;

                    // V8 values can only be created while the context has been entered. The
                    // finally block makes sure every successful Enter is matched by an Exit.
                    if (!context.Enter())
                        return;

                    try
                    {
                        if (_bridgeHandler == null)
                            _bridgeHandler = new GHCefBridgeV8Handler();

                        CefV8Value bridge = CefV8Value.CreateObject(null, null);
                        CefV8Value onWebMessage = CefV8Value.CreateFunction("onWebMessage", _bridgeHandler);
                        // The property is read-only and cannot be deleted, so page script cannot
                        // replace the function with its own.
                        bridge.SetValue("onWebMessage", onWebMessage, CefV8PropertyAttribute.DontDelete | CefV8PropertyAttribute.ReadOnly);

                        CefV8Value global = context.GetGlobal();
                        // DontEnum keeps GnollHackBridge out of enumerations of window properties.
                        // ReadOnly and DontDelete keep it defined for as long as the page is open.
                        global.SetValue("GnollHackBridge", bridge, CefV8PropertyAttribute.DontEnum | CefV8PropertyAttribute.DontDelete | CefV8PropertyAttribute.ReadOnly);
                    }
                    finally
                    {
                        context.Exit();
                    }
                }
            }
            catch (Exception ex)
            {
                GHCefSubprocess.WriteError("GHCefRenderProcessHandler: cannot define GnollHackBridge: " + ex.Message);
            }
        }

        protected override bool OnProcessMessageReceived(
            CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            try
            {
                using (CefObjectTracker.StartTracking())
                {
                    if (message == null || frame == null)
                        return false;

                    // Returning false passes any other message on to other handlers, so this class
                    // only claims the eval message.
                    if (message.Name != EvalMessageName)
                        return false;

                    Evaluate(frame, message);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GHCefSubprocess.WriteError("GHCefRenderProcessHandler: cannot handle a process message: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs a script in the frame's own V8 context and reports the outcome back to the
        /// browser process.
        /// </summary>
        private static void Evaluate(CefFrame frame, CefProcessMessage message)
        {
            CefListValue args = message.Arguments;
            if (args == null)
                return;

            // Argument 0 is the request id and argument 1 is the script. The id is sent back
            // unchanged so the browser process can match the reply to its request.
            int requestId = args.GetInt(0);
            string script = args.GetString(1) ?? "";
            bool success = false;
            string value;
            try
            {
                CefV8Context context = frame.V8Context;
                if (context == null || !context.IsValid)
                {
                    value = "no script context";
                }
                else if (!context.Enter())
                {
                    value = "cannot enter the script context";
                }
                else
                {
                    try
                    {
                        CefV8Value result;
                        CefV8Exception exception;
                        // The frame URL and line 1 are given as the script origin, so error
                        // messages point at the calling page.
                        if (context.TryEval(script, frame.Url, 1, out result, out exception))
                        {
                            value = ToJson(context, result, out success);
                        }
                        else
                        {
                            value = exception != null ? exception.Message : "evaluation failed";
                        }
                    }
                    finally
                    {
                        context.Exit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure still produces a reply, so the browser process is never
                // left waiting for a request id that gets no answer.
                success = false;
                value = ex.Message;
            }

            CefProcessMessage reply = CefProcessMessage.Create(EvalResultMessageName);
            CefListValue replyArgs = reply.Arguments;
            replyArgs.SetInt(0, requestId);
            replyArgs.SetBool(1, success);
            // The reply always has three arguments, with an empty string in place of null.
            replyArgs.SetString(2, value ?? "");
            frame.SendProcessMessage(CefProcessId.Browser, reply);
        }

        /// <summary>
        /// Serialises a script result with the page's own JSON.stringify. A string is returned
        /// as it is so that the caller sees its text rather than a second layer of quoting.
        /// </summary>
        private static string ToJson(CefV8Context context, CefV8Value value, out bool success)
        {
            success = true;
            // Undefined and null both become the JSON text null, which callers see as a successful
            // result.
            if (value == null || value.IsUndefined || value.IsNull)
                return "null";
            // A string result is returned without quotes, so the caller cannot tell the string
            // "null" from a null result.
            if (value.IsString)
                return value.GetStringValue();

            CefV8Value json = context.GetGlobal().GetValue("JSON");
            CefV8Value stringify = json != null && json.IsObject ? json.GetValue("stringify") : null;
            if (stringify == null || !stringify.IsFunction)
            {
                success = false;
                return "JSON.stringify is not available";
            }

            // JSON is passed as the this value, so stringify is called the same way page script
            // would call it.
            CefV8Value text = stringify.ExecuteFunction(json, new CefV8Value[] { value });
            // A null result means stringify threw, for example on a cyclic object. The exception
            // message is then sent back as the error text.
            if (text == null)
            {
                success = false;
                CefV8Exception exception = stringify.HasException ? stringify.GetException() : null;
                return exception != null ? exception.Message : "JSON.stringify failed";
            }
            // Stringify returns undefined for a function or a symbol. That is reported as null,
            // with success still set to true.
            return text.IsString ? text.GetStringValue() : "null";
        }
    }

    /// <summary>
    /// Sends page messages to the browser process. Failures are logged and reported to the page
    /// as an exception.
    /// </summary>
    internal sealed class GHCefBridgeV8Handler : CefV8Handler
    {
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            returnValue = null;
            exception = null;

            try
            {
                // Returning true together with an exception makes V8 throw the message in the
                // page, not fail silently.
                if (arguments == null || arguments.Length != 1)
                {
                    exception = "GnollHackBridge.onWebMessage takes one argument";
                    return true;
                }

                CefV8Context context = CefV8Context.GetCurrentContext();
                string text = ToText(context, arguments[0]);
                CefFrame frame = context.GetFrame();
                // Without a frame there is nowhere to send the message. The call then returns
                // normally and the message is lost.
                if (frame == null)
                    return true;

                CefProcessMessage message = CefProcessMessage.Create(GHCefRenderProcessHandler.BridgeMessageName);
                CefListValue args = message.Arguments;
                args.SetString(0, text);
                // The frame URL goes with the message so the browser side can check where it came
                // from.
                args.SetString(1, frame.Url ?? "");
                frame.SendProcessMessage(CefProcessId.Browser, message);
            }
            catch (Exception ex)
            {
                GHCefSubprocess.WriteError("GHCefBridgeV8Handler: " + ex.Message);
                exception = "GnollHackBridge.onWebMessage failed";
            }

            return true;
        }

        /// <summary>
        /// Reads a message argument as text. A non-string value is converted with the page's own
        /// String function.
        /// </summary>
        private static string ToText(CefV8Context context, CefV8Value value)
        {
            if (value == null)
                return "";
            if (value.IsString)
                return value.GetStringValue();

            // String() is used, not JSON.stringify, so an object becomes "[object Object]", not
            // its fields.
            CefV8Value stringFunction = context.GetGlobal().GetValue("String");
            if (stringFunction != null && stringFunction.IsFunction)
            {
                CefV8Value converted = stringFunction.ExecuteFunction(null, new CefV8Value[] { value });
                if (converted != null && converted.IsString)
                    return converted.GetStringValue();
            }
            // If String is missing or does not return a string, this falls back to CEF's own
            // string value, and to an empty string if that is null.
            return value.GetStringValue() ?? "";
        }
    }
}
