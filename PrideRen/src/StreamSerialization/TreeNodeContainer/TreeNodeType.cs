/*
 * Node kinds for parsed tree data: null, scalars, strings, dictionaries and lists.
 */
using System;
using System.Collections.Generic;

namespace PrideRen.StreamSerialization.TreeNodeContainer
{
	public enum TreeNodeType
	{
		Null,
		Boolean,
		Long,
		Double,
		String,
		Dictionary,
		List
	}
}
