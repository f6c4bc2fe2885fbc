using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ExecutionLogic.Plan
{
	/// <summary>
	/// Lane object.
	/// Contains a list of source to destinations.
	/// </summary>
	public class Lane:ILane, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="routes">Move routes.</param>
		public Lane(List<System.Tuple<SourceNode, DestinationNode>> routes)
		{
			// Only Routes is set; Trees stays null for a lane built from flat
			// source-to-destination pairs.
			Routes = routes;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="trees">Trees of routes.</param>
		public Lane(List<System.Tuple<SourceNode, DestinationNode[]>> trees)
		{
			// Only Trees is set; Routes stays null for a lane built from one source with several
			// destinations.
			Trees = trees;
		}

		/// <summary>
		/// Private member: Internal route list.
		/// </summary>
		private IReadOnlyList<System.Tuple<SourceNode, DestinationNode>> _routes;

		/// <summary>
		/// Private member: Internal destination tree list.
		/// </summary>
		private IReadOnlyList<System.Tuple<SourceNode, DestinationNode[]>> _trees;

		/// <summary>
		/// List of routes for this lane.
		/// Implemented as notified property.
		/// </summary>
		public IReadOnlyList<System.Tuple<SourceNode, DestinationNode>> Routes
		{
			get { return _routes; }
			set
			{
				_routes = value;
				// Raises PropertyChanged on every assignment, even when the same list is assigned
				// again, so WPF bindings refresh.
				NotifyPropertyChanged(nameof(Routes));
			}
		}

		/// <summary>
		/// List of trees for this lane.
		/// Implemented as notified property.
		/// </summary>
		public IReadOnlyList<System.Tuple<SourceNode, DestinationNode[]>> Trees
		{
			get { return _trees; }
			set
			{
				_trees = value;
				// The list is stored by reference; changing its contents later raises no
				// notification, only assigning a new list does.
				NotifyPropertyChanged(nameof(Trees));
			}
		}



		/// <summary>
		/// Notify any connected clients that a certain property inside this object was changed.
		/// </summary>
		/// <param name="propertyName">The propertyname</param>
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			// The null-conditional call skips raising when no handler is attached.
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Event for notification on property changing, as we have implemented the observable pattern
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
}
