/*
 * Delegate signatures for log, object, rule, server and watch events, each taking a sender and an
 * args object. PluginRequestHandler differs: it maps a plugin name to an IPlugin.
 */
namespace MilaRo
{
    public delegate void LogEventHandler(object sender, LogEventArgs e);
   
    public delegate void ObjectRegisterHandler(object sender, ObjectRegisterArgs e);
   
    public delegate void ObjectRenameHandler(object sender, ObjectRenameArgs e);
   
    public delegate void ObjectRequestHandler(object sender, ObjectRequestArgs e);
   
    /// <summary>
    /// Reuses ObjectRegisterArgs, as the watch unregister handler reuses WatchRegisterArgs.
    /// </summary>
    public delegate void ObjectUnregisterHandler(object sender, ObjectRegisterArgs e);

    public delegate IPlugin PluginRequestHandler(string pluginName);

    public delegate void RuleEventHandler(object sender, RuleEventArgs e);
   
    public delegate void ServerRequestHandler(object sender, ServerRequestArgs e);
   
    /// <summary>
    /// Takes the same ServerRequestArgs type as the request handler.
    /// </summary>
    public delegate void ServerResponseHandler(object sender, ServerRequestArgs e);
   
    public delegate void WatchEventHandler(object sender, WatchEventArgs e);
   
    public delegate void WatchRegisterHandler(object sender, WatchRegisterArgs e);
   
    public delegate void WatchUnregisterHandler(object sender, WatchRegisterArgs e);
}
