namespace ALVOVIA.EmailCore.Domain
{
    public enum SubscriptionTypes
    {
        Created,
        Updated,
        Deleted
    }

    public enum MessageTypes
    {
        New,
        Reply,
        ReplyAll,
        Forward
    }

    /// <summary>
    /// Cast by number to and from Graph's Importance, so the numbers match it.
    /// </summary>
    public enum Importances
    {
        Low = 0,
        Normal = 1,
        High = 2
    }

    /// <summary>
    /// Cast by number to and from Graph's CategoryColor, so the numbers match it.
    /// </summary>
    public enum EmailCategoryColor
    {
        None = -1,
        Preset0 = 0, Preset1 = 1, Preset2 = 2, Preset3 = 3, Preset4 = 4,
        Preset5 = 5, Preset6 = 6, Preset7 = 7, Preset8 = 8, Preset9 = 9,
        Preset10 = 10, Preset11 = 11, Preset12 = 12, Preset13 = 13, Preset14 = 14,
        Preset15 = 15, Preset16 = 16, Preset17 = 17, Preset18 = 18, Preset19 = 19,
        Preset20 = 20, Preset21 = 21, Preset22 = 22, Preset23 = 23, Preset24 = 24
    }

    public enum EmailTextQueryTypes
    {
        Equal,
        NotEqual,
        StartsWith,
        EndsWith,
        Contains
    }

    public enum EmailExtendedQueryTypes
    {
        Equal,
        NotEqual,
        StartsWith,
        Contains
    }

    public enum EmailDateQueryTypes
    {
        Equal,
        NotEqual,
        LessThan,
        GreaterThan,
        LessThanOrEqualTo,
        GreaterThanOrEqualTo
    }
}
