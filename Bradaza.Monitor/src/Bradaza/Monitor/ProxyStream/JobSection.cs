namespace BRADAZA.Monitor.ProxyStream
{
    /// <summary>
    /// The section a background job belongs to.
    /// </summary>
    public enum JobSection
    {
    }
}
