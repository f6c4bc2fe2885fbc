/*
 * Declares a node as a storage, an array of paths on it and a NodeType that classifies what the
 * paths form.
 */
using IBusinessLogic.Entities.Storage;

namespace IBusinessLogic.Entities.Nodes
{
    public interface INode
    {
        IStorage Storage { get; }
        string[] Paths { get; }
        NodeType NodeType { get; }
    }
}
