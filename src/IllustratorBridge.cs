/*
 * Keeps a late-bound COM handle to Illustrator, either attached to a running instance or newly
 * created, and runs script text in it through DoJavaScript. Call prepends the embedded .jsx
 * library to one MUHA expression and parses the reply as a JSON object. Call goes through
 * RunScript, which retries busy rejections and clears the handle on other COM failures, so Connect
 * must be called again afterwards. The library text is built once and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace Illustrator2BrisaRa.App {
    sealed class IllustratorBridge {
        /// <summary>
        /// The length limit is raised to Int32.MaxValue so that large replies from Illustrator
        /// still deserialize.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
        const int RpcCallRejected = unchecked((int)0x80010001);
        const int RpcRetryLater = unchecked((int)0x8001010A);
        /// <summary>
        /// Null until Library first runs, then holds the joined script text for the rest of the
        /// process.
        /// </summary>
        static string _library;

        /// <summary>
        /// Null means not connected, and every member except Connect needs it set.
        /// </summary>
        object _application;

        internal Boolean Connected {
            get { return _application != null; }
        }

        // Attach to a running Illustrator; start a new instance only when launch is requested.
        internal void Connect(Boolean launch) {
            try {
                // GetActiveObject throws COMException when no instance is registered as running,
                // which leads to the launch path below.
                _application = Marshal.GetActiveObject("Illustrator.Application");
                return;
            } catch (COMException) {
                _application = null;
            }
            if (!launch) throw new InvalidOperationException("Illustrator çalışmıyor.");

            var type = Type.GetTypeFromProgID("Illustrator.Application");
            if (type == null) throw new InvalidOperationException("Illustrator bu bilgisayarda kurulu değil (COM kaydı yok).");
            _application = Activator.CreateInstance(type);
        }

        internal String Version {
            get { return Convert.ToString(_application.GetType().InvokeMember("Version", System.Reflection.BindingFlags.GetProperty, null, _application, null)); }
        }

        // One inter-process hop per call. While Illustrator is busy it rejects COM calls; those are retried
        // a limited number of times before the connection is treated as lost.
        internal String RunScript(String code) {
            if (_application == null) throw new InvalidOperationException("Illustrator'a bağlı değil.");
            // Up to 20 busy rejections are retried at 300 ms each, about 6 seconds. A 21st
            // rejection fails the first filter and is handled by the second catch, which drops the
            // connection. Exceptions that are not COM errors pass through unchanged.
            for (var attempt = 0;; attempt++) {
                try {
                    return Convert.ToString(_application.GetType().InvokeMember("DoJavaScript",
                        System.Reflection.BindingFlags.InvokeMethod, null, _application, new Object[] { code }));
                } catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is COMException c && (c.ErrorCode == RpcCallRejected || c.ErrorCode == RpcRetryLater) && attempt < 20) {
                    Thread.Sleep(300);
                } catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is COMException) {
                    _application = null;
                    throw new InvalidOperationException("Illustrator ile bağlantı koptu: " + ex.InnerException.Message, ex.InnerException);
                }
            }
        }

        // The whole MUHA library goes out in a single DoJavaScript call, so each operation costs exactly one
        // inter-process round trip.
        internal Dictionary<String, Object> Call(String expression) {
            // The library comes first so that the MUHA object exists before the expression runs.
            // The expression is inserted as raw text, so callers quote string arguments with
            // JsString.
            var raw = RunScript(Library() + "\nMUHA." + expression + ";");
            var result = Json.Deserialize<Dictionary<String, Object>>(raw);
            if (result == null) throw new InvalidOperationException("Illustrator boş yanıt verdi.");
            Object message;
            // A reply that has an "error" key always becomes an exception, even if it also holds
            // other data.
            if (result.TryGetValue("error", out message)) throw new InvalidOperationException("Illustrator: " + message);
            return result;
        }

        internal static String JsString(String value) {
            // Returns a quoted JSON string literal, and null becomes an empty literal, so the
            // result can be placed straight into script code.
            return Json.Serialize(value ?? String.Empty);
        }

        // The embedded .jsx library is read once, with ai-host.jsx first.
        static String Library() {
            if (_library != null) return _library;
            var assembly = typeof(IllustratorBridge).Assembly;
            var names = new List<String>(assembly.GetManifestResourceNames());
            // Only .jsx resources are kept, in case-insensitive order, and ai-host.jsx is then
            // moved to the front.
            names.RemoveAll(n => !n.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            names.Remove("ai-host.jsx");
            names.Insert(0, "ai-host.jsx");
            var sb = new StringBuilder();
            foreach (var name in names) {
                using (var stream = assembly.GetManifestResourceStream(name)) {
                    using (var reader = new StreamReader(stream, Encoding.UTF8)) sb.AppendLine(reader.ReadToEnd());
                }
            }
            // The cache is assigned only after every resource has been read, so a failure partway
            // through leaves it null and the next call starts again.
            return _library = sb.ToString();
        }
    }
}
