namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// Log levels by rising detail; the request's LogLevel number is cast to it, and 0 logs nothing.
    /// </summary>
    enum LogLevel
    {
        Error = 1,
        Information = 2,
        Verbose = 3
    }
}
