/*
 * Kind enumerations where _max counts the real members and None sits at Int32.MaxValue.
 */
using System;

namespace NetSim.Core
{
	[Serializable]
	public enum NodeItemKind
	{
		Adapter,
		Module,
		Application,
		
		_max,
		None = Int32.MaxValue
	}

	[Serializable]
	public enum BasicObjectKind
	{
		Node,
		Link,
		
		_max,
		None = Int32.MaxValue
	}
}
