/*
 * Bundles filter, group and sort lists into an immutable key with record-style equality, hashing,
 * deconstruction, cloning and text form. Equality and hashing use each list's own Equals and
 * GetHashCode, so with List<T> or arrays two keys match only when they hold the very same list
 * instances, not lists with equal contents.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Outlines;
using Messages = Messages.Messages;

internal sealed class ResultKey : IEquatable<ResultKey>
{
	private readonly IReadOnlyList<DimensionOutline> filters;

	private readonly IReadOnlyList<List<PlanarPoint>> groups;

	private readonly IReadOnlyList<SkipRecord> sorts;

	/// <summary>
	/// Stores the caller's list references as given, so later changes to those lists show through
	/// this key and alter its hash.
	/// </summary>
	public ResultKey(IReadOnlyList<DimensionOutline> filters, IReadOnlyList<List<PlanarPoint>> groups, IReadOnlyList<SkipRecord> sorts)
	{
		this.filters = filters;
		this.groups = groups;
		this.sorts = sorts;
	}

	private Type EqualityContract
	{
		get
		{
			return typeof(ResultKey);
		}
	}

	public void Deconstruct(out IReadOnlyList<DimensionOutline> filters, out IReadOnlyList<List<PlanarPoint>> groups, out IReadOnlyList<SkipRecord> sorts)
	{
		filters = Filters;
		groups = Groups;
		sorts = Sorts;
	}

	/// <summary>
	/// Backs Clone with a shallow copy, so the clone shares all three lists with the original.
	/// </summary>
	private ResultKey(ResultKey original)
	{
		filters = original.filters;
		groups = original.groups;
		sorts = original.sorts;
	}

	public ResultKey Clone()
	{
		return new ResultKey(this);
	}

	public static bool operator !=(ResultKey left, ResultKey right)
	{
		return !(left == right);
	}

	public static bool operator ==(ResultKey left, ResultKey right)
	{
		// The reference check treats two nulls as equal; a null left with a non-null right gives
		// false without calling Equals.
		return (object)left == (object)right || ((object)left != null && left.Equals(right));
	}

	public IReadOnlyList<DimensionOutline> Filters
	{
		get { return filters; }
		init { filters = value; }
	}

	public IReadOnlyList<List<PlanarPoint>> Groups
	{
		get { return groups; }
		init { groups = value; }
	}

	public IReadOnlyList<SkipRecord> Sorts
	{
		get { return sorts; }
		init { sorts = value; }
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(Messages.cZ());
		stringBuilder.Append(Messages.cV());
		// PrintMembers always returns true, so the text always ends with a space before the
		// closing brace.
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		// Throws InsufficientExecutionStackException rather than overflowing the stack when
		// printing recurses too deeply.
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append(Messages.cz());
		// Appends the list's ToString, which for List<T> is its type name, not its elements.
		builder.Append(Filters);
		builder.Append(Messages.DA());
		builder.Append(Groups);
		builder.Append(Messages.Da());
		builder.Append(Sorts);
		return true;
	}

	public override int GetHashCode()
	{
		// Chains hashes as h * -1521134295 + next, wrapping on overflow; a null list contributes 0
		// through EqualityComparer.Default.
		return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<IReadOnlyList<DimensionOutline>>.Default.GetHashCode(filters)) * -1521134295 + EqualityComparer<IReadOnlyList<List<PlanarPoint>>>.Default.GetHashCode(groups)) * -1521134295 + EqualityComparer<IReadOnlyList<SkipRecord>>.Default.GetHashCode(sorts);
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as ResultKey);
	}

	public bool Equals(ResultKey other)
	{
		return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<IReadOnlyList<DimensionOutline>>.Default.Equals(filters, other.filters) && EqualityComparer<IReadOnlyList<List<PlanarPoint>>>.Default.Equals(groups, other.groups) && EqualityComparer<IReadOnlyList<SkipRecord>>.Default.Equals(sorts, other.sorts));
	}
}
