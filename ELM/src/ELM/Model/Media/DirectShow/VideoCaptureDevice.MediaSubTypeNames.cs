/*
 * Maps media subtype Guids to the names of DirectShowLib's MediaSubType fields, built once by
 * reflection when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DirectShowLib;

namespace ELM.Model.Media.DirectShow;

internal static class MediaSubTypeNames
{
	private static readonly Dictionary<Guid, string> s_names = Build();

	private static Dictionary<Guid, string> Build()
	{
		Dictionary<Guid, string> dictionary = new Dictionary<Guid, string>();
		// Only public static Guid fields are taken, and when two fields share a Guid the one
		// reflection returns first keeps the name.
		foreach (FieldInfo field in typeof(MediaSubType).GetFields(BindingFlags.Static | BindingFlags.Public))
		{
			if (!(field.FieldType != typeof(Guid)))
			{
				Guid key = (Guid)field.GetValue(null);
				if (!dictionary.ContainsKey(key))
				{
					dictionary[key] = field.Name;
				}
			}
		}
		return dictionary;
	}

	public static string NameOf(Guid guid)
	{
		// An unknown Guid comes back as its standard string form rather than null.
		if (!s_names.TryGetValue(guid, out var value))
		{
			return guid.ToString();
		}
		return value;
	}
}
