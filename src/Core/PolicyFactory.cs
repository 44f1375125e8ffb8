namespace Core
{
    /// <summary>
    /// The policy object a resilience setting carries. CreateDefault() makes the default one, which
    /// ResilienceOptions' and ResiliencePolicy's null arguments fall back to.
    /// </summary>
    internal sealed class PolicyFactory
    {
        public static PolicyFactory CreateDefault() => new PolicyFactory();
    }
}
