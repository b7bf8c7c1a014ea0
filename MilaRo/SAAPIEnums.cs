/*
 * Enumerations that classify filter objects, rule actions and modifiers, object kinds, and watch
 * codes and types. No member has an explicit value, so each is numbered by its position from zero,
 * and inserting or reordering members renumbers every member after it.
 */
namespace MilaRo
{
    /// <summary>
    /// Unknown comes last here (5), so a default-initialised value is Object, not Unknown.
    /// </summary>
    public enum FilterObjectTypes
    {
        Object,
        Cidr,
        Netrange,
        Port,
        Portrange,
        Unknown
    }

    /// <summary>
    /// Unknown comes first here, so a default-initialised value is Unknown (0).
    /// </summary>
    public enum RuleActions
    {
        Unknown,
        Pass,
        Block,
        Plug
    }

    public enum RuleModifiers
    {
        None,
        Tracking_Related,
        Tracking_Multishot
    }

    public enum MilaRoObjectTypes
    {
        None,
        Object,
        CustomObject,
        Rule,
        FilterObject,
        Thread,
        Plugin,
        Watch,
        User
    }

    public enum WatchCodes
    {
        None,
        New,
        Data,
        Rename,
        Collect,
        Move,
        Unlink,
        Start,
        End,
        Action,
        Remove,
        Pass,
        Block,
        Unmatched,
        Message,
        Blocked_Message,
        Join_Leave,
        Calling,
        Calledby,
        Adding,
        Addedby,
        Listing,
        Online,
        Offline,
        Statechange,
        Load,
        Unload,
        Reload,
        Create,
        Destroy,
        All,
        Unknown,
        Activity,
        Reset,
        Ready,
        Plugin
    }

    public enum WatchTypes
    {
        None,
        Object,
        Filter,
        Plugin,
        Log,
        Thread,
        Rule,
        Reset,
        User,
        All,
        Unknown,
        Snmp,
        System
    }
}
