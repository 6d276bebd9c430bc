namespace OblaVo.CommonStructures
{
    /// <summary>
    /// Priority of a request. Higher values compare greater and are served first.
    /// </summary>
    public enum RequestPriority
    {
        Normal,
        High
    }
}
