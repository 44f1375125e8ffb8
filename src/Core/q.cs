namespace Core
{
    /// <summary>
    /// The policy object a resilience setting carries; the 001 code names it Q. A() makes the
    /// default one, which RetryPlan's and ResiliencePolicy's null arguments fall back to.
    /// </summary>
    internal sealed class q
    {
        public static q A() => new q();
    }
}
