/*
 * Three enumerations whose members each carry a Description attribute with display text. EnumExt
 * reads that text at runtime. Each enum's numeric values come from member order, starting at 0.
 */
using System.ComponentModel;

namespace License_Manager
{

    /// <summary>
    /// Members get values 0 to 7 in the order listed, so inserting or reordering members changes
    /// the number behind each view. EnumExt lists them in that numeric order.
    /// </summary>
    public enum eViews
    {
        [Description("Activate")] activate,
        [Description("Manage")] manage,
        [Description("Status")] status,
        [Description("Status (network)")] statusNetwork,
        [Description("Revoke")] revoke,
        [Description("Usage information")] usage,
        [Description("Support")] support,
        [Description("Settings")] settings
    }

    /// <summary>
    /// Each member's Description gives the wording for one kind of usage record. As with the other
    /// enums, the values follow declaration order, from licenseIssued = 0 to commuterCheckIn = 9.
    /// </summary>
    public enum usageTransactionType
    {
        [Description("License was issued")] licenseIssued,
        [Description("License was denied")] licenseDenied,
        [Description("License reclaimed")] licenseReclaimed,
        [Description("Queued key was issued")] queuedKeyIssued,
        [Description("Queuing request failed")] queueRequestFailed,
        [Description("Queuing request succeeded")] queueRequestSuccess,
        [Description("Queued license was converted to an actual license")] queuedKeyConverted,
        [Description("Queued key was released")] queuedKeyReleased,
        [Description("License checked out")] commuterCheckOut,
        [Description("License checked in")] commuterCheckIn
    };
}

namespace License_Manager.Views
{
    /// <summary>
    /// The six statistics choices come first (0 to 5), followed by commuter (6) and all (7).
    /// </summary>
    public enum eUsageType
    {
        [Description("Usage statistics - Total")] statisticsTotal,
        [Description("Usage statistics - Per year")] statisticsYear,
        [Description("Usage statistics - Per month")] statisticsMonth,
        [Description("Usage statistics - Per Feature")] statisticsFeature,
        [Description("Usage statistics - Per User")] statisticsUser,
        [Description("Usage statistics - Per Host")] statisticsHost,
        [Description("Commuter action")] commuter,
        [Description("All records")] all
    }
}
