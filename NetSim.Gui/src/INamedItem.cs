/*
 * Lets the rename dialog read an item's name and change it.
 */
using NetSim.Core;

namespace NetSim.Gui
{
	public interface INamedItem
	{
		string Name { get; }
		void Rename(string name);
	}
}
