namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// The Field attributes that GetFields keeps in its output; names match case-sensitively.
    /// </summary>
    enum AllowedAttribute
    {
        ID,
        Name,
        DisplayName,
        Type,
        Required
    }
}
