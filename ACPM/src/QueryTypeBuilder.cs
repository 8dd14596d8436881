/*
 * Builds subscription-manager query types from signal names, turning each name into a key of the
 * form prefix/name. The constructor adds one single-name query per item of the given sequence,
 * Append adds more, and ToArray returns them in the order added.
 */
using System;
using System.Collections.Generic;
using Microsoft.Ccr.Core;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using W3C.Soap;
using Microsoft.Dss.Core.DsspHttp;
using submgr = Microsoft.Dss.Services.SubscriptionManager;

namespace DRAVEVIO.Robotics.ACPM
{
	/// <summary>
	/// ACPM QueryType Builder
	/// </summary>
	public class QueryTypeBuilder
	{
		string _prefix;

		List<submgr.QueryType> _list = new List<submgr.QueryType>();

		public QueryTypeBuilder(string prefix, IEnumerable<string> or)
		{

			// A null or empty prefix is rejected; otherwise each key would begin with a bare
			// slash.
			if (string.IsNullOrEmpty(prefix))
				throw new ArgumentException("Invalid prefix", "prefix");

			_prefix = prefix;

			foreach (var value in or)
				Append(value);
		}

		/// <summary>
		/// All names of one call go into a single query: with prefix "io", Append("a", "b") adds
		/// one query holding io/a and io/b.
		/// </summary>
		public void Append(params string[] names)
		{
			string[] array = new string[names.Length];

			for (int i = 0; i < array.Length; ++i)
			{
				array[i] = CreateKey(_prefix, names[i]);
			}

			_list.Add(new submgr.QueryType(array));
		}

		/// <summary>
		/// Create key string for query type.
		/// </summary>
		/// <param name="prefix"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static string CreateKey(string prefix, string name)
		{
			return prefix + "/" + name;
		}

		/// <summary>
		/// To Array
		/// </summary>
		/// <returns></returns>
		public submgr.QueryType[] ToArray()
		{
			return _list.ToArray();
		}

		#region Serialization / Conversion

		public delegate string Convert<T>(T obj);

		public static IEnumerable<string> Wrap<T>(IEnumerable<object> source, Convert<T> convert)
			where T : class
		{
			// Items that are not of type T reach convert as null.
			foreach (object item in source)
				yield return convert(item as T);

		}

		#endregion

	}
}
