global using Format = Models.ErrorKind;
global using KeyToken = Common.IKey;

namespace Common
{
    /// <summary>
    /// A key compared by reference; also the <c>KeyToken</c> of <c>Models.LookupKey</c>.
    /// </summary>
    internal interface IKey
    {
    }
}
