namespace Core
{
    /// <summary>
    /// The policy object a resilience setting carries; the 001 code names it Q. No member of it is
    /// read.
    /// </summary>
    internal sealed class q
    {
        public static q A() => new q();
    }
}
