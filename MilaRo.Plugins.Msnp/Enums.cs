/*
 * Declares the enumerations the MSNP plugin uses to classify objects, persons, time values and
 * relation rules. It also declares a 64-bit flag set that records which kinds of IM traffic were
 * seen for a user. Most are plain sequential enums whose first member is 0, which makes that
 * member their default value.
 */
using System;

namespace MilaRo.Plugins.Msnp
{
    /// <summary>
    ///  Simple enum telling what type of object this is.
    /// </summary>

    public enum MsnpObjectTypes
    {
        /// <summary>
        /// Unknown is 0, so an uninitialised MsnpObjectTypes value reads as Unknown. MsnpGroup
        /// reports Group through its MsnpType override.
        /// </summary>
        Unknown,
        Node,
        Person,
        Group,
        Time,
        Expr,
        ImBitmap
    }

    /// <summary>
    ///  Simple enum telling what type of person this is.
    /// </summary>

    public enum MsnpPersonTypes
    {
        /// <summary>
        /// Unknown is 0 and is therefore the default person type.
        /// </summary>
        Unknown,
        Profile,
        Contact,
        User
    }

    /// <summary>
    ///  Simple enum telling what types of IM data was sent to/from this user.
    /// </summary>

    [FlagsAttribute]
    public enum MsnpImBitmapType : long
    {
        /// <summary>
        /// Each named flag below takes one distinct bit of the 64-bit value, except None and
        /// Default, which are both 0. Any combination can be tested with a bitwise AND; for
        /// example, Message_Plaintext | Message_Emoticon is 0x9.
        /// </summary>
        None                            = 0x0000000000000000,
        Message_Plaintext               = 0x0000000000000001,
        Message_P2p                     = 0x0000000000000002,
        Message_Datacast                = 0x0000000000000004,
        Message_Emoticon                = 0x0000000000000008,
        Message_Clientcaps              = 0x0000000000000010,
        Message_Control                 = 0x0000000000000020,
        Message_Profile                 = 0x0000000000000040,
        Message_Initialemailnotification= 0x0000000000000080,
        Message_Emailnotification       = 0x0000000000000100,
        Message_Emailactivenotification = 0x0000000000000200,
        Message_Invite                  = 0x0000000000000400,
        Message_System                  = 0x0000000000000800,
        Message_Ink                     = 0x0000000000001000,
        /// <summary>
        /// Message_All is a single bit of its own (0x2000), not the union of the message flags
        /// above it, so testing for it says nothing about the individual message bits. The same
        /// holds for Invite_All, Datacast_All and Command_All.
        /// </summary>
        Message_All                     = 0x0000000000002000,
        /// <summary>
        /// Message_Secway sits at bit 52, above the command flags that end at bit 51, although it
        /// is listed with the message group.
        /// </summary>
        Message_Secway                  = 0x0010000000000000,

        Invite_Whiteboard               = 0x0000000000004000,
        Invite_Netmeeting               = 0x0000000000008000,
        Invite_Application_Sharing      = 0x0000000000010000,
        Invite_Voice                    = 0x0000000000020000,
        Invite_File_Transfer            = 0x0000000000040000,
        Invite_Picture                  = 0x0000000000080000,
        Invite_Remote_Desktop           = 0x0000000000100000,
        Invite_Webcam                   = 0x0000000000200000,
        Invite_Folder_Sharing           = 0x0000000000400000,
        Invite_Foto_Show                = 0x0000000000800000,
        Invite_Air_War                  = 0x0000000001000000,
        Invite_Deep_Space9              = 0x0000000002000000,
        Invite_Crimson_Skies            = 0x0000000004000000,
        Invite_Crimson_Skies_Trial      = 0x0000000008000000,
        Invite_Age_Of_Empires_2         = 0x0000000010000000,
        Invite_Jedi_Knight              = 0x0000000020000000,
        Invite_Baldur_Gate              = 0x0000000040000000,
        Invite_Mech_Warrior             = 0x0000000080000000,
        Invite_All                      = 0x0000000100000000,

        Datacast_Wink                   = 0x0000000200000000,
        Datacast_Nudge                  = 0x0000000400000000,
        Datacast_Action                 = 0x0000000800000000,
        Datacast_All                    = 0x0000001000000000,

        Command_Make_Call               = 0x0000002000000000,
        Command_Receive_Call            = 0x0000004000000000,
        Command_List_User               = 0x0000008000000000,
        Command_Receive_Message         = 0x0000010000000000,
        Command_Add_Contact             = 0x0000020000000000,
        Command_Remove_Contact          = 0x0000040000000000,
        Command_Pmm                     = 0x0000080000000000,
        Command_Send_Notification       = 0x0000100000000000,
        Command_Receive_Notification    = 0x0000200000000000,
        Command_All                     = 0x0000400000000000,

        Command_Send_Mobile             = 0x0000800000000000,
        Command_Receive_Mobile          = 0x0001000000000000,

        Command_Federation              = 0x0002000000000000,
        Command_Send_Federation         = 0x0004000000000000,
        Command_Receive_Federation      = 0x0008000000000000,


        /// <summary>
        /// Default equals None, so both names describe the same empty set of flags.
        /// </summary>
        Default                         = 0x0000000000000000
    }

    /// <summary>
    ///  Simple enum telling what type of time data this is.
    /// </summary>

    public enum MsnpTimeTypes
    {
        /// <summary>
        /// Referential is 0 and is therefore the default time type.
        /// </summary>
        Referential,
        Absolute,
        Relative
    }

    /// <summary>
    ///  Simple enum telling what part of the relation should be modified.
    /// </summary>

    public enum RelationActionType
    {
        /// <summary>
        /// None comes last here, so the default value 0 is Pass rather than None.
        /// </summary>
        Pass,
        Block,
        None
    }

    /// <summary>
    ///  Simple enum telling what direction communication should be allowed.
    /// </summary>
    
    public enum RelationDirectionType
    {
        /// <summary>
        /// Both is 0 and is therefore the default direction.
        /// </summary>
        Both,
        In,
        Out
    }

    /// <summary>
    ///  Simple Enum telling how we got hold of an object
    /// </summary>

    public enum RelationObjectEntryType
    {
        /// <summary>
        /// Data is 0 and is therefore the default entry type.
        /// </summary>
        Data,
        Indirect,
        Weak,
    }

    public enum Month
    {
        /// <summary>
        /// January is 0, one less than DateTime.Month, which gives 1 for January, so converting
        /// between the two needs an offset of one.
        /// </summary>
        January,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}
