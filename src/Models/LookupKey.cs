namespace Models
{
    /// <summary>
    /// Ключ поиска: маркер, область и признак временности.
    /// </summary>
    internal readonly struct LookupKey(KeyToken token, ErrorKind scope, bool isTemporary = false)
    {
        /// <summary>
        /// Выполняет сравнение двух ключей.
        /// </summary>
        /// <param name="left">Первый ключ.</param>
        /// <param name="right">Второй ключ.</param>
        /// <returns>
        /// <b>true</b> - если оба ключа ссылаются на один и тот же объект маркера.
        /// </returns>
        public static bool operator ==(LookupKey left, LookupKey right)
        {
            // Only the token reference counts. Keys holding the same token object are equal even
            // when Scope or IsTemporary differ, and two keys with null tokens are equal.
            return ReferenceEquals(left.Token, right.Token);
        }
        /// <summary>
        /// Выполняет сравнение двух ключей.
        /// </summary>
        /// <param name="left">Первый ключ.</param>
        /// <param name="right">Второй ключ.</param>
        /// <returns>
        /// <b>true</b> - если ключи ссылаются на разные объекты маркера.
        /// </returns>
        public static bool operator !=(LookupKey left, LookupKey right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Маркер.
        /// </summary>
        public readonly KeyToken Token = token;
        /// <summary>
        /// Область.
        /// </summary>
        public readonly ErrorKind Scope = scope;
        /// <summary>
        /// <b>true</b> - ключ временный.
        /// </summary>
        public readonly bool IsTemporary = isTemporary;

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (obj is LookupKey other)
            {
                // Delegates to == so that Equals and the operator always agree.
                return this == other;
            }
            return false;
        }
        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the token alone, matching equality, because the same token object always
            // yields the same hash. Needs a non-null Token.
            return Token.GetHashCode();
        }
    }
}
