/*
 * Declares a lane with property change notification as a read-only list of trees, each pairing one
 * SourceNode with an array of DestinationNode items.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using IBusinessLogic.Entities.Nodes;


namespace IBusinessLogic.Entities.Plan
{
    public interface ILane : INotifyPropertyChanged
    {
        IReadOnlyList<Tuple<SourceNode, DestinationNode[]>> Trees { get; }
    }
}
