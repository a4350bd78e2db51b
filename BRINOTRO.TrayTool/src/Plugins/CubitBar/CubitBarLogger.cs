/*
 * Sends each plugin log message to two places at once: the host's shared Logger and the in-plugin
 * CubitBarDiagSink. Each nested class stands for one area of the plugin and holds a prefix for the
 * host log and a shorter tag for the sink. Its five methods forward to the five private helpers,
 * which pick the level. Adding an area means copying one nested class with a new prefix and tag.
 */
using BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

namespace BRINOTRO.TrayTool.Plugins.CubitBar;

using BRINOTRO.TrayTool.Utils;

internal static class CubitBarLogger
{

    /// <summary>
    /// Each helper writes twice: the host log gets prefix plus message as one string, while the
    /// sink gets the level, the tag and the bare message as separate values, so the bracketed
    /// prefix never reaches the sink.
    /// </summary>
    private static void Dbg(string prefix, string tag, string msg)
    {
        Logger.Debug(prefix + msg);
        CubitBarDiagSink.Push(DiagLevel.Debug, tag, msg);
    }

    private static void Inf(string prefix, string tag, string msg)
    {
        Logger.Info(prefix + msg);
        CubitBarDiagSink.Push(DiagLevel.Info, tag, msg);
    }

    /// <summary>
    /// Warning calls on the host logger map to DiagLevel.Warn in the sink.
    /// </summary>
    private static void Wrn(string prefix, string tag, string msg)
    {
        Logger.Warning(prefix + msg);
        CubitBarDiagSink.Push(DiagLevel.Warn, tag, msg);
    }

    /// <summary>
    /// Errors reach the sink at Error level, the same level Exc uses, so the sink shows both alike.
    /// </summary>
    private static void Err(string prefix, string tag, string msg)
    {
        Logger.Error(prefix + msg);
        CubitBarDiagSink.Push(DiagLevel.Error, tag, msg);
    }

    /// <summary>
    /// The host logger receives the exception object with prefix plus context, while the sink only
    /// gets "context: message"; e.g. ctx "load" and message "denied" give "load: denied", and the
    /// default empty ctx gives ": denied".
    /// </summary>
    private static void Exc(string prefix, string tag, Exception ex, string ctx)
    {
        Logger.Exception(ex, prefix + ctx);
        CubitBarDiagSink.Push(DiagLevel.Error, tag, $"{ctx}: {ex.Message}");
    }

    /// <summary>
    /// P ends in a space so the text follows it directly; Core.Info("ready") writes
    /// "[CubitBar][Core] ready" to the host log and tag Core with "ready" to the sink.
    /// </summary>
    public static class Core
    {
        private const string P = "[CubitBar][Core] "; private const string T = "Core";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        /// <summary>
        /// ctx is optional; when it is left out, only the prefix and the exception go to the host
        /// log.
        /// </summary>
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    public static class WebView
    {
        private const string P = "[CubitBar][WebView] "; private const string T = "WebView";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// The tag is written XMP in capitals, unlike the class name, and the sink sees that exact
    /// string.
    /// </summary>
    public static class Xmp
    {
        private const string P = "[CubitBar][XMP] "; private const string T = "XMP";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// Tag and prefix use the spelling xTV, not the class name Xtv.
    /// </summary>
    public static class Xtv
    {
        private const string P = "[CubitBar][xTV] "; private const string T = "xTV";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// Prefix and tag are both G3P in capitals.
    /// </summary>
    public static class G3p
    {
        private const string P = "[CubitBar][G3P] "; private const string T = "G3P";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    public static class Store
    {
        private const string P = "[CubitBar][Store] "; private const string T = "Store";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    public static class Net
    {
        private const string P = "[CubitBar][Net] "; private const string T = "Net";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// CubitBarHostBridge logs its snapshot save and load steps through this area.
    /// </summary>
    public static class Standalone
    {
        private const string P = "[CubitBar][Standalone] "; private const string T = "Standalone";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// CubitBarHostBridge uses this area for its id lookup, peer list, game broadcast and reset
    /// messages.
    /// </summary>
    public static class Bridge
    {
        private const string P = "[CubitBar][Bridge] "; private const string T = "Bridge";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// The tag matches the class name here, as it does for Core, WebView, Store, Net, Standalone,
    /// Bridge, BridgeCache, Diag and Recording.
    /// </summary>
    public static class Schema
    {
        private const string P = "[CubitBar][Schema] "; private const string T = "Schema";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// Its tag BridgeCache differs from Bridge, so the sink keeps these entries under their own
    /// tag.
    /// </summary>
    public static class BridgeCache
    {
        private const string P = "[CubitBar][BridgeCache] "; private const string T = "BridgeCache";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// Messages from this area go into CubitBarDiagSink as well, like those of every other area.
    /// </summary>
    public static class Diag
    {
        private const string P = "[CubitBar][Diag] "; private const string T = "Diag";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
    /// <summary>
    /// Follows the same pattern as every area above, with prefix [CubitBar][Recording] and tag
    /// Recording.
    /// </summary>
    public static class Recording
    {
        private const string P = "[CubitBar][Recording] "; private const string T = "Recording";
        public static void Debug(string msg)                    => Dbg(P,T,msg);
        public static void Info(string msg)                     => Inf(P,T,msg);
        public static void Warning(string msg)                  => Wrn(P,T,msg);
        public static void Error(string msg)                    => Err(P,T,msg);
        public static void Exception(Exception ex, string ctx="") => Exc(P,T,ex,ctx);
    }
}
