// Stand-in for Xilium.CefGlue (see CefRuntime.cs): process messages, frames and the V8 values that
// the renderer side works with. The values live in memory; there is no script engine, so
// evaluating a script fails with a reason. Frames, made by the engine in the real library, are
// made here by whoever holds the other end of the process boundary.
using System;
using System.Collections.Generic;

namespace Xilium.CefGlue
{
    public enum CefProcessId
    {
        Browser,
        Renderer,
    }

    public sealed class CefListValue
    {
        private readonly List<object> _values = new List<object>();

        public int Count => _values.Count;

        public bool SetInt(int index, int value) => Set(index, value);

        public bool SetBool(int index, bool value) => Set(index, value);

        public bool SetString(int index, string value) => Set(index, value);

        public int GetInt(int index) => index < _values.Count && _values[index] is int value ? value : 0;

        public bool GetBool(int index) => index < _values.Count && _values[index] is bool value && value;

        public string GetString(int index) => index < _values.Count ? _values[index] as string : null;

        private bool Set(int index, object value)
        {
            if (index < 0)
                return false;
            while (_values.Count <= index)
                _values.Add(null);
            _values[index] = value;
            return true;
        }
    }

    public sealed class CefProcessMessage
    {
        private CefProcessMessage(string name)
        {
            Name = name;
        }

        public static CefProcessMessage Create(string name) => new CefProcessMessage(name);

        public string Name { get; }

        public CefListValue Arguments { get; } = new CefListValue();
    }

    public sealed class CefFrame
    {
        private readonly Action<CefProcessId, CefProcessMessage> _send;

        /// <param name="send">Carries the frame's process messages across the process boundary.</param>
        public CefFrame(string url, bool isMain, Action<CefProcessId, CefProcessMessage> send)
        {
            Url = url;
            IsMain = isMain;
            _send = send;
            V8Context = new CefV8Context(this);
        }

        public string Url { get; private set; }

        public bool IsMain { get; }

        public CefV8Context V8Context { get; }

        /// <summary>
        /// The message goes to the delegate given at construction, and it is dropped when there is
        /// none. Unlike in CEF, no other process is involved.
        /// </summary>
        public void SendProcessMessage(CefProcessId target, CefProcessMessage message) => _send?.Invoke(target, message);

        /// <summary>
        /// Only Url is replaced and no page is loaded, whereas in CEF this starts a navigation.
        /// </summary>
        public void LoadUrl(string url) => Url = url;

        /// <summary>Runs a script without a reply; a failure is dropped, as in the engine.</summary>
        public void ExecuteJavaScript(string code, string url, int line) => V8Context.TryEval(code, url, line, out _, out _);
    }

    [Flags]
    public enum CefV8PropertyAttribute
    {
        None = 0,
        ReadOnly = 1 << 0,
        DontEnum = 1 << 1,
        DontDelete = 1 << 2,
    }

    public sealed class CefV8Exception
    {
        public CefV8Exception(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public abstract class CefV8Handler
    {
        protected abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);

        internal bool Call(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            => Execute(name, obj, arguments, out returnValue, out exception);
    }

    public sealed class CefV8Context
    {
        [ThreadStatic] private static Stack<CefV8Context> _entered;
        private readonly CefFrame _frame;
        private readonly CefV8Value _global = CefV8Value.CreateObject(null, null);

        internal CefV8Context(CefFrame frame)
        {
            _frame = frame;
        }

        /// <summary>A context lives as long as its frame.</summary>
        public bool IsValid => _frame != null;

        public static CefV8Context GetCurrentContext() => _entered != null && _entered.Count > 0 ? _entered.Peek() : null;

        public bool Enter()
        {
            (_entered ??= new Stack<CefV8Context>()).Push(this);
            return true;
        }

        public bool Exit()
        {
            if (GetCurrentContext() != this)
                return false;
            _entered.Pop();
            return true;
        }

        public CefFrame GetFrame() => _frame;

        public CefV8Value GetGlobal() => _global;

        public bool TryEval(string code, string scriptUrl, int line, out CefV8Value returnValue, out CefV8Exception exception)
        {
            returnValue = null;
            exception = new CefV8Exception("no script engine: the CEF runtime is not present");
            return false;
        }
    }

    public sealed class CefV8Value
    {
        /// <summary>
        /// The stub has only these kinds, with no way to create booleans, numbers, dates or arrays,
        /// all of which CEF's V8 values support.
        /// </summary>
        private enum Kind { Undefined, Null, String, Object, Function }

        private readonly Kind _kind;
        private readonly string _text;
        private readonly CefV8Handler _handler;
        private readonly Dictionary<string, (CefV8Value Value, CefV8PropertyAttribute Attributes)> _properties = new Dictionary<string, (CefV8Value, CefV8PropertyAttribute)>();
        private CefV8Exception _exception;

        private CefV8Value(Kind kind, string text = null, CefV8Handler handler = null)
        {
            _kind = kind;
            _text = text;
            _handler = handler;
        }

        public static CefV8Value CreateUndefined() => new CefV8Value(Kind.Undefined);

        public static CefV8Value CreateString(string value) => new CefV8Value(Kind.String, value ?? "");

        /// <summary>Accessors and interceptors are not carried by the stand-in: pass null.</summary>
        public static CefV8Value CreateObject(object accessor, object interceptor) => new CefV8Value(Kind.Object);

        public static CefV8Value CreateFunction(string name, CefV8Handler handler) => new CefV8Value(Kind.Function, name, handler);

        public bool IsUndefined => _kind == Kind.Undefined;
        public bool IsNull => _kind == Kind.Null;
        public bool IsString => _kind == Kind.String;
        public bool IsObject => _kind == Kind.Object || _kind == Kind.Function;
        public bool IsFunction => _kind == Kind.Function;
        public bool HasException => _exception != null;

        public string GetStringValue() => _kind == Kind.String ? _text : null;

        public CefV8Exception GetException() => _exception;

        /// <summary>Fails on a value that is not an object and on a read-only property.</summary>
        public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute)
        {
            if (!IsObject || (_properties.TryGetValue(key, out var old) && (old.Attributes & CefV8PropertyAttribute.ReadOnly) != 0))
                return false;
            _properties[key] = (value, attribute);
            return true;
        }

        public CefV8Value GetValue(string key) => _properties.TryGetValue(key, out var property) ? property.Value : CreateUndefined();

        /// <summary>Calls a function; null when it threw, with the exception kept on the function.</summary>
        public CefV8Value ExecuteFunction(CefV8Value obj, CefV8Value[] arguments)
        {
            _exception = null;
            if (!IsFunction)
                return null;
            _handler.Call(_text, obj, arguments ?? Array.Empty<CefV8Value>(), out CefV8Value returnValue, out string exception);
            if (exception != null)
            {
                _exception = new CefV8Exception(exception);
                return null;
            }
            return returnValue ?? CreateUndefined();
        }
    }
}
