/*
 * Application contract: named, configured from a path, bound to a node, started, exposing its
 * threads.
 */
namespace NetSim.Core
{
    public interface INodeApplication : IStructureObject
    {
        string Name { get; set; }

        void Configure(string configPath);
        void SetNode(Node n);

        void Start();

        System.Threading.Thread MainThread { get; set; }
        System.Threading.Thread[] Threads { get; }
    }
}
