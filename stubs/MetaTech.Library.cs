// Stand-in for the MetaTech.Library helper library: empty arrays, dictionary and collection
// helpers, trace output and keyed comparison of two collections.
using System;
using System.Collections.Generic;

namespace MetaTech.Library
{
	public static class Array<T>
	{
		public static readonly T[] Empty = new T[0];
	}

	public delegate TResult Getter<TResult, TArg>(TArg arg);

	public static class TraceHlp2
	{
		public static void WriteException(Exception exception)
		{
			SoftTech.Diagnostics.TraceHlp.WriteException(exception);
		}

		public static void Write(string text)
		{
			System.Diagnostics.Trace.WriteLine(text);
		}
	}

	public static class DictionaryHlp
	{
		public static TValue GetValueOrDefault<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key)
		{
			TValue value;
			return dictionary.TryGetValue(key, out value) ? value : default(TValue);
		}
	}

	public static class CollectionHlp
	{
		public static T[] ToArray<T>(ICollection<T> items)
		{
			var result = new T[items.Count];
			items.CopyTo(result, 0);
			return result;
		}
	}

	/// <summary>Matches two collections by key.</summary>
	public static class CollectionSynchronizer
	{
		public class CompareResults<L, R>
		{
			public ICollection<L> OnlyLeft = new List<L>();
			public ICollection<R> OnlyRight = new List<R>();
			public ICollection<KeyValuePair<L, R>> Pairs = new List<KeyValuePair<L, R>>();
		}

		public static CompareResults<L, R> Compare<L, R, K>(IEnumerable<L> lefts, Getter<K, L> keyOfLeft, IEnumerable<R> rights, Getter<K, R> keyOfRight)
		{
			var result = new CompareResults<L, R>();
			var rightsByKey = new Dictionary<K, R>();
			foreach (R right in rights)
				rightsByKey[keyOfRight(right)] = right;

			foreach (L left in lefts)
			{
				K key = keyOfLeft(left);
				R right;
				if (rightsByKey.TryGetValue(key, out right))
				{
					result.Pairs.Add(new KeyValuePair<L, R>(left, right));
					rightsByKey.Remove(key);
				}
				else
					result.OnlyLeft.Add(left);
			}

			foreach (R right in rightsByKey.Values)
				result.OnlyRight.Add(right);
			return result;
		}
	}
}
