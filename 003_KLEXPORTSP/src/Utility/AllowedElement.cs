namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// The SharePoint field types, upper-cased, that GetFields keeps.
    /// </summary>
    enum AllowedElement
    {
        TEXT,
        NOTE,
        NUMBER,
        CURRENCY,
        DATETIME,
        BOOLEAN,
        CHOICE
    }
}
