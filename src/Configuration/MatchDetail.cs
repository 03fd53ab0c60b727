namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// One expression found in a configuration string, as ConfigInterceptor splits it.
    /// </summary>
    public class MatchDetail
    {
        public string Value { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public string Section { get; set; }
        public string Action { get; set; }
        public string Path { get; set; }
        public string Expression { get; set; }
        public string Numbers { get; set; }
        public bool IsExecutable { get; set; }
        public bool IsInMemory { get; set; }
    }
}
