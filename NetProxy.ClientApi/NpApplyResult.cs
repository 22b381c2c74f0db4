namespace NetProxy.ClientApi
{
    /// <summary>
    /// The outcome of applying one configuration item. <c>Action</c> is, for example, <c>create</c>,
    /// <c>update</c> or <c>unchanged</c>; <c>Problems</c> carries any validation problems.
    /// </summary>
    public class NpApplyResult
    {
        public bool Success { get; set; }
        public string Action { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty, so callers can enumerate it without a null check.
        /// </summary>
        public List<string> Problems { get; set; } = [];
        public string? StartError { get; set; }
    }
}
